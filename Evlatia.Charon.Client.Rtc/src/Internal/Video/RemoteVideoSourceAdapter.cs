/*
 * Reads video frames from a remote LiveKit track and passes each one to subscribers as a
 * standalone RGBA frame. A background task started in the constructor loops over a VideoStream
 * that asks for RGBA buffers. For each frame it records the frame size, copies the pixels into a
 * new array and raises FrameAvailable. Stop cancels that loop and disposes the stream, and Dispose
 * also releases the cancellation source.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

using LiveKit.Proto;
using LiveKit.Rtc;

namespace Evlatia.Charon.Client.Rtc.Internal.Video;

/// <summary>
/// Wraps a <see cref="LiveKit.Rtc.RemoteTrack"/>, exposing incoming video as a
/// stream of <see cref="RtcVideoFrame"/> frames converted to RGBA32.
/// </summary>
internal sealed class RemoteVideoSourceAdapter : IVideoSource, System.IDisposable
{
    private readonly VideoStream _stream;
    private readonly CancellationTokenSource _cts = new();

    public event System.Action<RtcVideoFrame>? FrameAvailable;
    public int  Width  { get; private set; }
    public int  Height { get; private set; }

    public RemoteVideoSourceAdapter(RemoteTrack track)
    {
        _stream = VideoStream.FromTrack(track, VideoBufferType.Rgba);
        // The task is not awaited. It runs until the token is cancelled or the stream ends, and
        // FrameAvailable is raised on that thread-pool thread.
        _ = Task.Run(() => RunAsync(_cts.Token), _cts.Token);
    }

    private async Task RunAsync(CancellationToken ct)
    {
        try
        {
            await foreach (var evt in _stream.WithCancellation(ct))
            {
                var frame = evt.Frame;
                // These come from the latest frame, so they read 0 until the first frame arrives.
                Width  = frame.Width;
                Height = frame.Height;

                // The copy gives each handler an array it can keep after the loop moves on.
                byte[] dst = new byte[frame.Data.Length];
                frame.Data.CopyTo(dst);
                FrameAvailable?.Invoke(new RtcVideoFrame(dst, frame.Width, frame.Height, RtcVideoFormat.Rgba));
            }
        }
        catch (OperationCanceledException) { }
    }

    public void Stop() { _cts.Cancel(); _stream.Dispose(); }
    public void Dispose() { Stop(); _cts.Dispose(); }
}
