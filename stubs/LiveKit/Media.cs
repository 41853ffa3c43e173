// Stand-in for LiveKit's SDK (LiveKit.Rtc): audio and video sources, frames, streams and the mixer.
// Sources hand the frames captured into them to the streams made from their tracks (a copy each);
// remote tracks never carry frames, since there is no media server. Only the members Pnyx calls.
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Threading.Channels;
using LiveKit.Proto;

namespace LiveKit.Rtc;

/// <summary>The streams currently made from one source's tracks.</summary>
internal sealed class FrameFeed<T>
{
    private readonly List<Channel<T>> _readers = [];

    public Channel<T> Subscribe()
    {
        var channel = Channel.CreateUnbounded<T>();
        lock (_readers) _readers.Add(channel);
        return channel;
    }

    public void Unsubscribe(Channel<T> channel)
    {
        lock (_readers) _readers.Remove(channel);
        channel.Writer.TryComplete();
    }

    public void Publish(Func<T> copy)
    {
        lock (_readers)
            foreach (var reader in _readers)
                reader.Writer.TryWrite(copy());
    }

    public void Close()
    {
        lock (_readers)
        {
            foreach (var reader in _readers)
                reader.Writer.TryComplete();
            _readers.Clear();
        }
    }
}

public sealed class AudioFrame(byte[] data, int sampleRate, int numChannels, int samplesPerChannel)
{
    public int SampleRate { get; } = sampleRate;
    public int NumChannels { get; } = numChannels;
    public int SamplesPerChannel { get; } = samplesPerChannel;

    /// <summary>Interleaved Int16 samples as bytes.</summary>
    public byte[] DataBytes { get; } = data;

    /// <summary>The same samples, writable as Int16.</summary>
    public Span<short> DataMutable => MemoryMarshal.Cast<byte, short>(DataBytes.AsSpan());

    internal AudioFrame Copy() => new((byte[])DataBytes.Clone(), SampleRate, NumChannels, SamplesPerChannel);
}

public sealed class AudioFrameEvent(AudioFrame frame)
{
    public AudioFrame Frame { get; } = frame;
}

public sealed class AudioSource(int sampleRate, int numChannels) : IDisposable
{
    internal FrameFeed<AudioFrame> Feed { get; } = new();

    public void CaptureFrame(AudioFrame frame)
    {
        if (frame.SampleRate != sampleRate || frame.NumChannels != numChannels)
            throw new ArgumentException("The frame's format differs from the source's.", nameof(frame));
        Feed.Publish(frame.Copy);
    }

    public void Dispose() => Feed.Close();
}

/// <summary>What an AudioMixer reads from.</summary>
public interface IAudioStreamSource
{
    ValueTask<AudioFrame?> ReadAsync(CancellationToken cancellationToken);
}

/// <summary>The audio frames of one track.</summary>
public sealed class AudioStream : IDisposable
{
    private readonly FrameFeed<AudioFrame>? _feed;
    private readonly Channel<AudioFrame> _channel;

    private AudioStream(FrameFeed<AudioFrame>? feed)
    {
        _feed = feed;
        _channel = feed?.Subscribe() ?? Channel.CreateUnbounded<AudioFrame>();
    }

    public static AudioStream FromTrack(Track track, int sampleRate = 48000, int numChannels = 1) =>
        track.Kind == TrackKind.KindAudio
            ? new AudioStream(track.AudioFeed)
            : throw new ArgumentException("Not an audio track.", nameof(track));

    /// <summary>The next frame, or null once the stream is closed.</summary>
    public async ValueTask<AudioFrameEvent?> ReadAsync(CancellationToken cancellationToken)
    {
        try
        {
            return new AudioFrameEvent(await _channel.Reader.ReadAsync(cancellationToken).ConfigureAwait(false));
        }
        catch (ChannelClosedException)
        {
            return null;
        }
    }

    public void Dispose()
    {
        if (_feed is not null)
            _feed.Unsubscribe(_channel);
        else
            _channel.Writer.TryComplete();
    }
}

/// <summary>
/// Mixes the streams added to it: each stream is read in the background into a short queue, and
/// TryRead sums the oldest queued frame of every stream that has one, clamped to Int16.
/// </summary>
public sealed class AudioMixer(int sampleRate, int numChannels, int samplesPerChannel) : IDisposable
{
    private const int MaxQueuedFrames = 10;

    private sealed class Input(IAudioStreamSource source)
    {
        public IAudioStreamSource Source { get; } = source;
        public ConcurrentQueue<AudioFrame> Frames { get; } = new();
        public CancellationTokenSource Cts { get; } = new();
    }

    private readonly List<Input> _inputs = [];

    public void AddStream(IAudioStreamSource stream)
    {
        var input = new Input(stream);
        lock (_inputs) _inputs.Add(input);
        _ = PumpAsync(input);
    }

    public void RemoveStream(IAudioStreamSource stream)
    {
        lock (_inputs)
        {
            foreach (var input in _inputs.Where(i => i.Source == stream).ToList())
            {
                input.Cts.Cancel();
                _inputs.Remove(input);
            }
        }
    }

    private async Task PumpAsync(Input input)
    {
        try
        {
            while (await input.Source.ReadAsync(input.Cts.Token).ConfigureAwait(false) is { } frame)
            {
                input.Frames.Enqueue(frame);
                while (input.Frames.Count > MaxQueuedFrames)
                    input.Frames.TryDequeue(out _);
            }
        }
        catch (OperationCanceledException) { }
        lock (_inputs) _inputs.Remove(input);
    }

    public bool TryRead(out AudioFrame? frame)
    {
        frame = null;
        int[]? sum = null;
        lock (_inputs)
        {
            foreach (var input in _inputs)
            {
                if (!input.Frames.TryDequeue(out var next))
                    continue;
                sum ??= new int[samplesPerChannel * numChannels];
                var samples = next.DataMutable;
                for (int i = 0; i < Math.Min(sum.Length, samples.Length); i++)
                    sum[i] += samples[i];
            }
        }
        if (sum is null)
            return false;
        var data = new byte[sum.Length * 2];
        var mixed = MemoryMarshal.Cast<byte, short>(data.AsSpan());
        for (int i = 0; i < sum.Length; i++)
            mixed[i] = (short)Math.Clamp(sum[i], short.MinValue, short.MaxValue);
        frame = new AudioFrame(data, sampleRate, numChannels, samplesPerChannel);
        return true;
    }

    public void Dispose()
    {
        lock (_inputs)
        {
            foreach (var input in _inputs)
                input.Cts.Cancel();
            _inputs.Clear();
        }
    }
}

/// <summary>One picture; strides (bytes per row of each plane) default to packed rows.</summary>
public sealed class VideoFrame(int width, int height, VideoBufferType type, byte[] data, int[]? strides = null)
{
    private readonly VideoBufferType _type = type;
    private readonly int[]? _strides = strides;

    public int Width { get; } = width;
    public int Height { get; } = height;
    public byte[] Data { get; } = data;

    internal VideoFrame Copy() => new(Width, Height, _type, (byte[])Data.Clone(), _strides);
}

public sealed class VideoFrameEvent(VideoFrame frame)
{
    public VideoFrame Frame { get; } = frame;
}

/// <summary>A video source of a fixed size; the timestamp and rotation of captured frames are not kept.</summary>
public sealed class VideoSource(int width, int height) : IDisposable
{
    private readonly FrameFeed<VideoFrameEvent> _feed = new();

    public LocalVideoTrack CreateTrack(string name) => new(name, _feed);

    public void CaptureFrame(VideoFrame frame, long timestampUs, VideoRotation rotation)
    {
        if (frame.Width != width || frame.Height != height)
            throw new ArgumentException("The frame's size differs from the source's.", nameof(frame));
        _feed.Publish(() => new VideoFrameEvent(frame.Copy()));
    }

    public void Dispose() => _feed.Close();
}

/// <summary>The video frames of one track, as an async sequence that ends when disposed.</summary>
public sealed class VideoStream : IAsyncEnumerable<VideoFrameEvent>, IDisposable
{
    private readonly FrameFeed<VideoFrameEvent>? _feed;
    private readonly Channel<VideoFrameEvent> _channel;

    private VideoStream(FrameFeed<VideoFrameEvent>? feed)
    {
        _feed = feed;
        _channel = feed?.Subscribe() ?? Channel.CreateUnbounded<VideoFrameEvent>();
    }

    public static VideoStream FromTrack(Track track, VideoBufferType format) =>
        track.Kind == TrackKind.KindVideo
            ? new VideoStream(track.VideoFeed)
            : throw new ArgumentException("Not a video track.", nameof(track));

    public IAsyncEnumerator<VideoFrameEvent> GetAsyncEnumerator(CancellationToken cancellationToken = default) =>
        _channel.Reader.ReadAllAsync(cancellationToken).GetAsyncEnumerator(cancellationToken);

    public void Dispose()
    {
        if (_feed is not null)
            _feed.Unsubscribe(_channel);
        else
            _channel.Writer.TryComplete();
    }
}
