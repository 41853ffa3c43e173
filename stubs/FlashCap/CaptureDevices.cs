// Stand-in for the FlashCap camera library and the machine's camera: one camera, 640x480 at 30
// frames a second, whose opened and started device calls the frame callback at that rate with a
// blank (black) Rgb24 image. Only the members Pnyx calls.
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

    internal CaptureDevice(VideoCharacteristics characteristics, PixelBufferArrivedDelegate callback)
    {
        _characteristics = characteristics;
        _callback = callback;
    }

    public Task StartAsync(CancellationToken ct = default)
    {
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
                var image = new byte[_characteristics.Width * _characteristics.Height * 3];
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

    /// <summary>A copy of the image: Width x Height pixels of 3 bytes (R, G, B), rows top down.</summary>
    public byte[] CopyImage() => (byte[])_image.Clone();
}
