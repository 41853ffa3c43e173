// Stand-in for the PortAudioSharp binding of PortAudio and for the machine's sound devices: one
// input device and one output device. A stream runs its callback every 10 ms on its own thread with
// FramesPerBuffer input samples, silent unless a test's own InputSignal writes them, and drops what
// the callback writes unless a test's own OutputSink takes it. Only the members Pnyx calls.
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace PortAudioSharp;

public enum SampleFormat : ulong
{
    Int16 = 8,
}

[Flags]
public enum StreamFlags : ulong
{
    ClipOff = 1,
}

public enum StreamCallbackResult
{
    Continue = 0,
    Complete = 1,
}

[Flags]
public enum StreamCallbackFlags : ulong
{
}

public struct StreamCallbackTimeInfo
{
}

public struct StreamParameters
{
    public int device;
    public int channelCount;
    public SampleFormat sampleFormat;
    public double suggestedLatency;
}

public struct DeviceInfo
{
    public string name;
    public int maxInputChannels;
    public int maxOutputChannels;
    public double defaultLowInputLatency;
    public double defaultLowOutputLatency;
}

public static class PortAudio
{
    private static readonly DeviceInfo[] Devices =
    [
        new DeviceInfo { name = "Stand-in microphone", maxInputChannels = 1, defaultLowInputLatency = 0.01 },
        new DeviceInfo { name = "Stand-in speakers", maxOutputChannels = 2, defaultLowOutputLatency = 0.01 },
    ];

    public static void Initialize() { }

    public static void Terminate() { }

    public static int DeviceCount => Devices.Length;

    public static int DefaultInputDevice => 0;

    public static int DefaultOutputDevice => 1;

    public static DeviceInfo GetDeviceInfo(int device) =>
        device >= 0 && device < Devices.Length
            ? Devices[device]
            : throw new ArgumentOutOfRangeException(nameof(device), device, "No such device.");

    /// <summary>Test hook: fills each input buffer (zeroed before); the input is silence when null.</summary>
    public static Action<short[]>? InputSignal { get; set; }

    /// <summary>Test hook: receives each output buffer; the output is dropped when null.</summary>
    public static Action<short[]>? OutputSink { get; set; }
}

public sealed class Stream : IDisposable
{
    public delegate StreamCallbackResult Callback(
        nint input, nint output, uint frameCount, ref StreamCallbackTimeInfo timeInfo,
        StreamCallbackFlags statusFlags, nint userDataPtr);

    private static readonly TimeSpan Period = TimeSpan.FromMilliseconds(10);

    private readonly Callback _callback;
    private readonly uint _framesPerBuffer;
    private readonly int _inChannels;
    private readonly int _outChannels;
    private Thread? _thread;
    private volatile bool _running;

    public Stream(
        StreamParameters? inParams, StreamParameters? outParams, double sampleRate, uint framesPerBuffer,
        StreamFlags streamFlags, Callback callback, object? userData)
    {
        if (inParams is null && outParams is null)
            throw new ArgumentException("A stream needs an input or an output.");
        _inChannels = Check(inParams, d => d.maxInputChannels);
        _outChannels = Check(outParams, d => d.maxOutputChannels);
        _framesPerBuffer = framesPerBuffer;
        _callback = callback;
    }

    private static int Check(StreamParameters? p, Func<DeviceInfo, int> channels)
    {
        if (p is not { } parameters)
            return 0;
        if (parameters.sampleFormat != SampleFormat.Int16 || parameters.channelCount < 1
            || parameters.channelCount > channels(PortAudio.GetDeviceInfo(parameters.device)))
            throw new ArgumentException($"Device {parameters.device} cannot open {parameters.channelCount} channel(s) that way.");
        return parameters.channelCount;
    }

    public void Start()
    {
        if (_running)
            return;
        _running = true;
        _thread = new Thread(Run) { IsBackground = true, Name = "PortAudio stand-in stream" };
        _thread.Start();
    }

    public void Stop()
    {
        _running = false;
        if (_thread is { } thread && thread != Thread.CurrentThread)
            thread.Join();
        _thread = null;
    }

    private void Run()
    {
        int inSamples = (int)_framesPerBuffer * _inChannels;
        int outSamples = (int)_framesPerBuffer * _outChannels;
        short[] input = new short[inSamples];
        short[] output = new short[outSamples];
        nint inPtr = inSamples > 0 ? Marshal.AllocHGlobal(inSamples * 2) : 0;
        nint outPtr = outSamples > 0 ? Marshal.AllocHGlobal(outSamples * 2) : 0;
        var clock = Stopwatch.StartNew();
        TimeSpan next = Period;
        try
        {
            while (_running)
            {
                TimeSpan wait = next - clock.Elapsed;
                if (wait > TimeSpan.Zero)
                    Thread.Sleep(wait);
                next += Period;
                if (!_running)
                    break;

                if (inPtr != 0)
                {
                    Array.Clear(input);
                    PortAudio.InputSignal?.Invoke(input);
                    Marshal.Copy(input, 0, inPtr, inSamples);
                }
                var timeInfo = new StreamCallbackTimeInfo();
                var result = _callback(inPtr, outPtr, _framesPerBuffer, ref timeInfo, default, 0);
                if (outPtr != 0 && PortAudio.OutputSink is { } sink)
                {
                    Marshal.Copy(outPtr, output, 0, outSamples);
                    sink(output);
                }
                if (result != StreamCallbackResult.Continue)
                    break;
            }
        }
        finally
        {
            if (inPtr != 0) Marshal.FreeHGlobal(inPtr);
            if (outPtr != 0) Marshal.FreeHGlobal(outPtr);
        }
    }

    public void Dispose() => Stop();
}
