// Stand-in for the FlashCap camera library and the machine's camera: one camera, 640x480 at 30
// frames a second, whose opened and started device calls the frame callback at that rate with a
// blank (black) image, or what a test's own CaptureDevice.Scene draws, as the library gives it: a
// 24-bit bitmap file. One device of a camera streams at a time; starting another fails, as a busy
// camera does. Only the members Pnyx calls.
namespace FlashCap;

public enum TranscodeFormats
{
    Auto = 0,
}

public delegate void PixelBufferArrivedDelegate(PixelBufferScope bufferScope);

public sealed class CaptureDevices
{
    private static readonly CaptureDeviceDescriptor Camera =
        new("Stand-in camera", [new VideoCharacteristics(640, 480, 30)]);

    public IEnumerable<CaptureDeviceDescriptor> EnumerateDescriptors() => [Camera];
}

public sealed class VideoCharacteristics(int width, int height, int framesPerSecond)
{
    public int Width { get; } = width;
    public int Height { get; } = height;
    internal int FramesPerSecond { get; } = framesPerSecond;
}

public sealed class CaptureDeviceDescriptor(string name, VideoCharacteristics[] characteristics)
{
    public string Name { get; } = name;
    public VideoCharacteristics[] Characteristics { get; } = characteristics;

    public Task<CaptureDevice> OpenAsync(
        VideoCharacteristics characteristics, TranscodeFormats transcodeFormat,
        PixelBufferArrivedDelegate pixelBufferArrived, CancellationToken ct = default)
    {
        if (!Characteristics.Contains(characteristics))
            throw new ArgumentException("The camera has no such mode.", nameof(characteristics));
        return Task.FromResult(new CaptureDevice(characteristics, pixelBufferArrived));
    }
}

public sealed class CaptureDevice : IDisposable
{
    private readonly VideoCharacteristics _characteristics;
    private readonly PixelBufferArrivedDelegate _callback;
    private CancellationTokenSource? _cts;
    private Task? _loop;

    private static CaptureDevice? _streaming;

    /// <summary>Draws what the camera sees into Width x Height pixels of R, G, B, rows top down.</summary>
    public static Action<byte[]>? Scene { get; set; }

    internal CaptureDevice(VideoCharacteristics characteristics, PixelBufferArrivedDelegate callback)
    {
        _characteristics = characteristics;
        _callback = callback;
    }

    public Task StartAsync(CancellationToken ct = default)
    {
        if (Interlocked.CompareExchange(ref _streaming, this, null) is { } other && other != this)
            throw new InvalidOperationException("The camera is busy.");
        if (_cts is null)
        {
            _cts = new CancellationTokenSource();
            _loop = RunAsync(_cts.Token);
        }
        return Task.CompletedTask;
    }

    private async Task RunAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1.0 / _characteristics.FramesPerSecond));
        try
        {
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
            {
                int width = _characteristics.Width, height = _characteristics.Height, stride = (width * 3 + 3) & ~3;
                var pixels = new byte[width * height * 3];
                Scene?.Invoke(pixels);
                // BITMAPFILEHEADER and BITMAPINFOHEADER, then the rows bottom up, B, G, R per pixel.
                var image = new byte[54 + stride * height];
                "BM"u8.CopyTo(image);
                BitConverter.TryWriteBytes(image.AsSpan(2), image.Length);
                BitConverter.TryWriteBytes(image.AsSpan(10), 54);
                BitConverter.TryWriteBytes(image.AsSpan(14), 40);
                BitConverter.TryWriteBytes(image.AsSpan(18), width);
                BitConverter.TryWriteBytes(image.AsSpan(22), height);
                BitConverter.TryWriteBytes(image.AsSpan(26), (short)1);
                BitConverter.TryWriteBytes(image.AsSpan(28), (short)24);
                for (int y = 0; y < height; y++)
                    for (int x = 0; x < width * 3; x += 3)
                        for (int c = 0; c < 3; c++)
                            image[54 + (height - 1 - y) * stride + x + c] = pixels[y * width * 3 + x + 2 - c];
                _callback(new PixelBufferScope(new PixelBuffer(image)));
            }
        }
        catch (OperationCanceledException) { }
    }

    public async Task StopAsync(CancellationToken ct = default)
    {
        if (_cts is null)
            return;
        _cts.Cancel();
        await _loop!.ConfigureAwait(false);
        _cts.Dispose();
        _cts = null;
        Interlocked.CompareExchange(ref _streaming, null, this);
    }

    public void Dispose() => StopAsync().GetAwaiter().GetResult();
}

public sealed class PixelBufferScope
{
    internal PixelBufferScope(PixelBuffer buffer) => Buffer = buffer;

    public PixelBuffer Buffer { get; }
}

public sealed class PixelBuffer
{
    private readonly byte[] _image;

    internal PixelBuffer(byte[] image) => _image = image;

    /// <summary>A copy of the image: a 24-bit bitmap file, rows bottom up, 3 bytes (B, G, R) a pixel.</summary>
    public byte[] CopyImage() => (byte[])_image.Clone();
}
