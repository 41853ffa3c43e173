/*
 * Negotiates a screen-cast session with the desktop portal over the D-Bus session bus, then pulls
 * frames from a native PipeWire stream and feeds them to FrameAvailable listeners and to a LiveKit
 * video source. CreateAsync runs the portal calls strictly in order, because each later call needs
 * the session path that CreateSession returns. CreateSession, SelectSources and Start are each
 * answered by a Response signal on a request object, so each of those helpers subscribes, sends
 * the call, records the returned request path and waits for the matching signal.
 * OpenPipeWireRemote replies with a file descriptor directly, and that descriptor is handed to
 * PipeWireCapture before the instance is built. The constructor starts the capture loop at once,
 * and the instance owns the bus connection and the descriptor, which Dispose releases after the
 * loop ends.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using LiveKit.Proto;
using LiveKit.Rtc;
using Microsoft.Win32.SafeHandles;
using Tmds.DBus.Protocol;

namespace Evlatia.Charon.Client.Rtc.Internal.Video.ScreenCapture;

/// <summary>
/// Screen capture source implemented on top of the XDG Desktop Portal
/// <c>org.freedesktop.portal.ScreenCast</c> interface and PipeWire.
///
/// Flow:
///   1. CreateSession  → creates a portal session that lives as long as this object.
///   2. SelectSources  → prompts the user to choose a monitor/window; no restore token is
///                        persisted so the dialog appears on every new start.
///   3. Start          → initiates streaming; returns the PipeWire node ID to connect to.
///   4. OpenPipeWireRemote → gives us the PipeWire socket fd for the daemon we negotiated.
///
/// The resulting PipeWire stream is handled by the native
/// <see cref="PipeWireCapture"/> wrapper.
/// </summary>
internal sealed class PortalScreenCaptureSource : IScreenCaptureSource
{
    // ------------------------------------------------------------------ //
    //  DBus well-known names                                              //
    // ------------------------------------------------------------------ //

    private const string PortalService = "org.freedesktop.portal.Desktop";
    private const string PortalPath = "/org/freedesktop/portal/desktop";
    private const string ScreenCastInterface = "org.freedesktop.portal.ScreenCast";
    /// <summary>
    /// Each asynchronous portal call returns the path of a request object, and its result arrives
    /// later as a Response signal on this interface. The signal carries a uint code, where 0 means
    /// success, followed by a results dictionary.
    /// </summary>
    private const string RequestInterface = "org.freedesktop.portal.Request";

    /// <summary>
    /// Receives the throttled frames behind the published track. It is sized to the target, or to
    /// 1920 by 1080 when no positive size is given.
    /// </summary>
    private readonly LiveKit.Rtc.VideoSource _lkSource;

    /// <summary>
    /// Cancelled by StopAsync and Dispose to end the capture loop.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Assigned in the constructor, so it is set on every instance; Dispose waits on it.
    /// </summary>
    private Task _captureTask;

    /// <summary>
    /// PipeWire node ID taken from the portal's Start response and passed to every native frame
    /// request.
    /// </summary>
    private readonly uint _pipeWireNode;
    private readonly Connection _connection;
    /// <summary>
    /// Descriptor from OpenPipeWireRemote, kept open for the instance's lifetime and closed last in
    /// Dispose.
    /// </summary>
    private readonly SafeFileHandle _pipeWireFd;
    private readonly ILogger _logger;
    /// <summary>
    /// Requested size, or the size reported by Start when none was requested. It is used unchanged
    /// for native capture and LiveKit frames, while the constructor clamps only Width, Height and
    /// the source size.
    /// </summary>
    private readonly int _targetWidth;
    private readonly int _targetHeight;
    private readonly int _framerate;

    // ------------------------------------------------------------------ //
    //  Constructor (async factory pattern)                                //
    // ------------------------------------------------------------------ //

    private PortalScreenCaptureSource(
        uint pipeWireNode,
        int targetWidth,
        int targetHeight,
        int framerate,
        Connection connection,
        SafeFileHandle pipeWireFd,
        ILogger logger)
    {
        _pipeWireNode = pipeWireNode;
        _targetWidth = targetWidth;
        _targetHeight = targetHeight;
        // A zero or negative framerate falls back to 60, which keeps the loop's 1.0 / _framerate
        // interval finite; for example, 0 gives a 16.7 ms interval.
        _framerate = framerate > 0 ? framerate : 60;
        Width = targetWidth > 0 ? targetWidth : 0;
        Height = targetHeight > 0 ? targetHeight : 0;
        _connection = connection;
        _pipeWireFd = pipeWireFd;
        _logger = logger;

        // A non-positive dimension falls back to 1920 or 1080 here, while Width and Height report
        // 0 in that case.
        _lkSource = new LiveKit.Rtc.VideoSource(
            targetWidth > 0 ? targetWidth : 1920,
            targetHeight > 0 ? targetHeight : 1080);

        // Frames flow as soon as the instance exists, so handlers attached later miss the frames
        // captured before they subscribed.
        _captureTask = Task.Run(() => CaptureLoopAsync(_cts.Token));
    }
    
    /// <summary>
    /// Creates a new <see cref="PortalScreenCaptureSource"/>.
    /// This will prompt the user to select a monitor or window.
    /// </summary>
    public static async Task<PortalScreenCaptureSource> CreateAsync(
        int framerate,
        int? targetWidth,
        int? targetHeight,
        string? parentWindowHandle,
        CancellationToken cancellationToken,
        ILogger? logger = null)
    {
        // One session-bus connection per capture source. It stays open for the instance and is
        // disposed by Dispose, or by the catch block below on failure.
        var connection = new Connection(Address.Session!);
        SafeFileHandle? pipeWireFd = null;
        try
        {
            await connection.ConnectAsync();

            // A fresh token per call, so separate capture sources ask for distinct session
            // handles.
            var sessionHandleToken = $"evlatia_{Guid.NewGuid():N}";

            // ---- 1. CreateSession ----------------------------------------
            var sessionPath = await CreateSessionAsync(connection, sessionHandleToken, cancellationToken);

            // ---- 2. SelectSources ----------------------------------------
            await SelectSourcesAsync(connection, sessionPath, cancellationToken);

            // ---- 3. Start ------------------------------------------------
            var (nodeId, nativeWidth, nativeHeight) = await StartAsync(connection, sessionPath, parentWindowHandle ?? string.Empty, cancellationToken);

            // ---- 4. OpenPipeWireRemote -----------------------------------
            pipeWireFd = await OpenPipeWireRemoteAsync(connection, sessionPath, cancellationToken)
                ?? throw new InvalidOperationException("OpenPipeWireRemote returned no file descriptor.");

            // ---- 5. Connect the native PipeWire stream ----
            PipeWireCapture.SetRemote(pipeWireFd, framerate, logger);

            // An explicit target size wins. Otherwise the size from StartAsync is used, and its
            // reader fixes that size at 1920 by 1080.
            var finalWidth = targetWidth ?? nativeWidth;
            var finalHeight = targetHeight ?? nativeHeight;

            return new PortalScreenCaptureSource(nodeId, finalWidth, finalHeight, framerate, connection, pipeWireFd, logger ?? NullLogger.Instance);
        }
        catch
        {
            // A failed or cancelled step leaves nothing open.
            pipeWireFd?.Dispose();
            connection.Dispose();
            // Rethrows the original exception, including the cancellation raised by a cancelled
            // wait.
            throw;
        }
    }

    // ------------------------------------------------------------------ //
    //  DBus portal negotiation steps                                      //
    // ------------------------------------------------------------------ //

    private static async Task<string> CreateSessionAsync(
        Connection connection,
        string sessionHandleToken,
        CancellationToken ct)
    {
        // Token for this call's request object, distinct from the session token.
        var handleToken = $"evlatia_{Guid.NewGuid():N}";

        // Build the properties dict: handle_token + session_handle_token
        var propertiesArg = new Dictionary<string, VariantValue>
        {
            ["handle_token"] = handleToken,
            ["session_handle_token"] = sessionHandleToken,
        };

        MessageBuffer buffer;
        using (var writer = connection.GetMessageWriter())
        {
            writer.WriteMethodCallHeader(
                PortalService,
                PortalPath,
                ScreenCastInterface,
                "CreateSession",
                "a{sv}");
            writer.WriteDictionary(propertiesArg);
            buffer = writer.CreateMessage();
        }

        // Continuations run asynchronously, so the awaiting caller does not resume inside the
        // signal handler on the connection's dispatch path.
        var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Shared by the match reader and the handler. HandlePath is filled in only after the
        // method reply arrives.
        var state = new PortalRequestState(tcs);

        // Subscribe to the Response signal
        var subscription = await connection.AddMatchAsync(
            new MatchRule
            {
                Type = MessageType.Signal,
                Interface = RequestInterface,
                Member = "Response",
            },
            new MessageValueReader<(uint code, Dictionary<string, VariantValue> body)>(
                (msg, stateObj) =>
                {
                    var s = (PortalRequestState)stateObj!;
                    // Until HandlePath is set, every Response signal is parsed. After that,
                    // signals from other request paths return the default tuple (code 0, body
                    // null), which the handler skips.
                    if (s.HandlePath != null && msg.PathAsString != s.HandlePath)
                        return default;

                    var reader = msg.GetBodyReader();
                    var code = reader.ReadUInt32();
                    var body = reader.ReadDictionaryOfStringToVariantValue();
                    return (code, body);
                }),
            (ex, result, stateObj, _) =>
            {
                // Tcs is stored as object, so it is cast back to the string result type used here.
                var tcs = (TaskCompletionSource<string>)((PortalRequestState)stateObj!).Tcs;
                if (ex != null) { tcs.TrySetException(ex); return; }
                if (result.code == 0 && result.body == null) return; // path mismatch sentinel
                if (result.code != 0)
                {
                    tcs.TrySetException(new InvalidOperationException(
                        $"CreateSession failed with code {result.code}."));
                    return;
                }

                // session_handle is the object path of the new session; every later call in
                // CreateAsync addresses it.
                result.body!.TryGetValue("session_handle", out var sessionHandle);

                // The session_handle is returned as a dbus object path — read it as ObjectPath/string.
                tcs.TrySetResult(sessionHandle.Type == VariantValueType.ObjectPath 
                    ? sessionHandle.GetObjectPathAsString() 
                    : sessionHandle.GetString());
            },
            ObserverFlags.None,
            state,
            null,
            false);

        // The match is registered before the call is sent, so a Response emitted right after the
        // reply cannot be missed.
        try
        {
            // The XDG portal returns the request handle path in the method reply.
            var requestHandlePath = await connection.CallMethodAsync(
                buffer,
                (Message msg, object? _) => msg.GetBodyReader().ReadString());

            // From here on, only signals on this request's path complete the task.
            state.HandlePath = requestHandlePath;

            // Cancellation only stops the waiting, because the call has already been sent. The
            // registration is removed when the method exits.
            using var _ = ct.Register(() => tcs.TrySetCanceled());
            return await tcs.Task;
        }
        finally
        {
            // Runs on success, failure and cancellation alike, so no request leaves its match
            // behind.
            subscription?.Dispose();
        }
    }

    private static async Task SelectSourcesAsync(
        Connection connection,
        string sessionPath,
        CancellationToken ct)
    {
        // Each request gets its own handle token.
        var handleToken = $"evlatia_{Guid.NewGuid():N}";

        // Flags: MONITOR(1) | WINDOW(2) | VIRTUAL(4) = 7
        uint sourceTypes = 1 | 2 | 4;

        // Request cursor rendering: 2 = cursor embedded in the stream.
        var requestedCursorMode = 2u;

        MessageBuffer buffer;
        using (var writer = connection.GetMessageWriter())
        {
            writer.WriteMethodCallHeader(
                PortalService,
                PortalPath,
                ScreenCastInterface,
                "SelectSources",
                "oa{sv}");
            writer.WriteObjectPath(sessionPath);
            // multiple set to false asks the portal for a single source, chosen by the user from
            // the types allowed above.
            writer.WriteDictionary(new Dictionary<string, VariantValue>
            {
                ["handle_token"] = handleToken,
                ["types"] = VariantValue.UInt32(sourceTypes),
                ["multiple"] = VariantValue.Bool(false),
                ["cursor_mode"] = VariantValue.UInt32(requestedCursorMode),
            });
            buffer = writer.CreateMessage();
        }

        // Completes with true only for a zero response code; callers use just the completion, not
        // the value.
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var state = new PortalRequestState(tcs);

        // Subscribed before the call, as in CreateSessionAsync, so an early Response is not lost.
        var subscription = await connection.AddMatchAsync(
            new MatchRule
            {
                Type = MessageType.Signal,
                Interface = RequestInterface,
                Member = "Response",
            },
            new MessageValueReader<bool?>(
                (msg, stateObj) =>
                {
                    var s = (PortalRequestState)stateObj!;
                    // A non-matching path yields null, a refused request false.
                    if (s.HandlePath != null && msg.PathAsString != s.HandlePath)
                        return null;

                    var reader = msg.GetBodyReader();
                    var code = reader.ReadUInt32();
                    // Only the code is read, because the results dictionary is not needed here.
                    // Code 0 means the user confirmed a source, and any other code becomes false.
                    return code == 0;
                }),
            (ex, matched, stateObj, _) =>
            {
                var s = (PortalRequestState)stateObj!;
                // A signal for another request, with no error, is skipped; a nonzero response
                // code fails the task.
                if (matched == null && ex == null) return;
                // Tcs is cast back to the bool result type.
                var tcs = (TaskCompletionSource<bool>)s.Tcs!;
                if (ex != null) { tcs.TrySetException(ex); return; }
                if (matched == false) { tcs.TrySetException(new InvalidOperationException("SelectSources rejected by portal.")); return; }
                tcs.TrySetResult(true);
            },
            ObserverFlags.None,
            state,
            null,
            false);

        try
        {
            var requestHandlePath = await connection.CallMethodAsync(
                buffer,
                (Message msg, object? _) => msg.GetBodyReader().ReadString());

            // Narrows the filter to this request's path.
            state.HandlePath = requestHandlePath;

            // Cancelling the token fails the awaited task with a cancellation exception.
            using var _ = ct.Register(() => tcs.TrySetCanceled());
            await tcs.Task;
        }
        finally
        {
            // Removes the match whether the dialog was confirmed, refused or cancelled.
            subscription?.Dispose();
        }
    }

    private static async Task<(uint nodeId, int width, int height)> StartAsync(
        Connection connection,
        string sessionPath,
        string parentWindowHandle,
        CancellationToken ct)
    {
        // Each request gets its own handle token.
        var handleToken = $"evlatia_{Guid.NewGuid():N}";

        MessageBuffer buffer;
        using (var writer = connection.GetMessageWriter())
        {
            writer.WriteMethodCallHeader(
                PortalService,
                PortalPath,
                ScreenCastInterface,
                "Start",
                "osa{sv}");
            writer.WriteObjectPath(sessionPath);
            // An empty string means no parent window; CreateAsync passes an empty string when no
            // handle is given.
            writer.WriteString(parentWindowHandle);
            writer.WriteDictionary(new Dictionary<string, VariantValue>
            {
                ["handle_token"] = handleToken,
            });
            buffer = writer.CreateMessage();
        }

        // The result carries the node ID and a size that CreateAsync falls back on when no target
        // size is given.
        var tcs = new TaskCompletionSource<(uint nodeId, int width, int height)>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        var state = new PortalRequestState(tcs);

        var subscription = await connection.AddMatchAsync(
            new MatchRule
            {
                Type = MessageType.Signal,
                Interface = RequestInterface,
                Member = "Response",
            },
            new MessageValueReader<(uint code, uint nodeId, int sizeWidth, int sizeHeight)>(
                (msg, stateObj) =>
                {
                    var s = (PortalRequestState)stateObj!;
                    // A mismatched path returns the all-zero default tuple, which the handler
                    // treats as belonging to another request.
                    if (s.HandlePath != null && msg.PathAsString != s.HandlePath)
                        return default;

                    var reader = msg.GetBodyReader();
                    var code = reader.ReadUInt32();
                    // A failure keeps the 1920 by 1080 values, so the tuple is never all zero and
                    // cannot be mistaken for a mismatched path. The handler then fails on the
                    // code.
                    if (code != 0) return (code, 0u, 1920, 1080);

                    // Results a{sv}: the first entry's value is read as the streams array a(ua{sv}).
                    reader.ReadUInt32(); // results dictionary length
                    reader.ReadString(); // key
                    reader.ReadSignatureAsString(); // variant signature
                    reader.ReadUInt32(); // streams array length
                    // D-Bus aligns each struct in an array to 8 bytes, so any padding is skipped
                    // before the first (u a{sv}) element.
                    reader.AlignStruct();
                    // Reads the node ID of the first stream only; its properties and any further
                    // streams are left unread.
                    var nodeId = reader.ReadUInt32();
                    // The reported size is always 1920 by 1080.
                    return (code, nodeId, 1920, 1080);
                }),
            (ex, result, stateObj, _) =>
            {
                // Tcs is cast back to the tuple result type.
                var tcs = (TaskCompletionSource<(uint nodeId, int width, int height)>)((PortalRequestState)stateObj!).Tcs!;
                if (ex != null) { tcs.TrySetException(ex); return; }
                if (result.code == 0 && result.nodeId == 0 && result.sizeWidth == 0 && result.sizeHeight == 0)
                    return; // sentinel from path-mismatch
                if (result.code != 0)
                {
                    tcs.TrySetException(new InvalidOperationException(
                        $"Start failed with code {result.code}."));
                    return;
                }
                // A successful response whose first stream has node ID 0 is treated as carrying no
                // stream.
                if (result.nodeId == 0)
                {
                    tcs.TrySetException(new InvalidOperationException("Portal returned no streams."));
                    return;
                }
                tcs.TrySetResult((result.nodeId, result.sizeWidth, result.sizeHeight));
            },
            ObserverFlags.None,
            state,
            null,
            false);

        try
        {
            var requestHandlePath = await connection.CallMethodAsync(
                buffer,
                (Message msg, object? _) => msg.GetBodyReader().ReadString());

            state.HandlePath = requestHandlePath;

            using var _ = ct.Register(() => tcs.TrySetCanceled());
            // On success this completes with (nodeId, 1920, 1080).
            return await tcs.Task;
        }
        finally
        {
            subscription?.Dispose();
        }
    }

    /// <summary>
    /// Unlike the three earlier calls, this one returns its result in the method reply, so no
    /// Response signal is awaited and ct is not used.
    /// </summary>
    private static async Task<SafeFileHandle> OpenPipeWireRemoteAsync(
        Connection connection,
        string sessionPath,
        CancellationToken ct)
    {
        MessageBuffer buffer;
        using (var writer = connection.GetMessageWriter())
        {
            writer.WriteMethodCallHeader(
                PortalService,
                PortalPath,
                ScreenCastInterface,
                "OpenPipeWireRemote",
                "oa{sv}");
            writer.WriteObjectPath(sessionPath);
            writer.WriteDictionary(new Dictionary<string, VariantValue>()); // Required by portal, even if empty
            buffer = writer.CreateMessage();
        }

        // ReadHandle takes the file descriptor sent with the reply and wraps it in a
        // SafeFileHandle that the caller then owns.
        return await connection.CallMethodAsync(
            buffer,
            (Message msg, object? _) => msg.GetBodyReader().ReadHandle<SafeFileHandle>());
    }

    // ------------------------------------------------------------------ //
    //  Detection                                                           //
    // ------------------------------------------------------------------ //

    internal static bool IsPortalAvailable()
    {
        // Blocks synchronously on both connect and call. Any exception, from connecting or from
        // the call, reports the portal as unavailable, and ScreenCaptureFactory then falls back to
        // X11 capture.
        try
        {
            using var connection = new Connection(Address.Session!);
            connection.ConnectAsync().GetAwaiter().GetResult();
            // Check that the portal name is owned.
            var pingBuffer = GetPingBuffer(connection);
            // The reader's boolean is discarded, so the check passes whenever the GetNameOwner
            // call completes without throwing.
            connection.CallMethodAsync(
                pingBuffer,
                (Message msg, object? _) => msg.MessageType != MessageType.Error).GetAwaiter().GetResult();
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Builds a GetNameOwner call to the bus daemon itself, with the portal service name as its
    /// single string argument.
    /// </summary>
    private static MessageBuffer GetPingBuffer(Connection connection)
    {
        using var writer = connection.GetMessageWriter();
        writer.WriteMethodCallHeader(
            "org.freedesktop.DBus",
            "/org/freedesktop/DBus",
            "org.freedesktop.DBus",
            "GetNameOwner",
            "s");
        writer.WriteString(PortalService);
        return writer.CreateMessage();
    }

    // ------------------------------------------------------------------ //
    //  Frame capture loop                                                  //
    // ------------------------------------------------------------------ //

    private async Task CaptureLoopAsync(CancellationToken ct)
    {
        // For example, 30 fps gives about 33.3 ms between frames pushed to LiveKit.
        var frameInterval = TimeSpan.FromSeconds(1.0 / _framerate);
        var sw = Stopwatch.StartNew();
        var hadError = false;

        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Asks the native wrapper for one frame from the node at the target size; null
                // means no frame is ready.
                var captured = PipeWireCapture.CaptureFrame(_pipeWireNode, _targetWidth, _targetHeight);
                if (captured != null)
                {
                    // Once frames arrive, Width and Height follow the unclamped target size,
                    // replacing the constructor's values.
                    Width = _targetWidth;
                    Height = _targetHeight;
                    // Listeners receive every captured frame; only the LiveKit push below is
                    // throttled.
                    FrameAvailable?.Invoke(captured);

                    // A frame captured less than frameInterval after the last push is skipped for
                    // LiveKit. At 30 fps, a frame 20 ms after the previous push is dropped, and
                    // the first one at or after 33.3 ms is sent.
                    if (sw.Elapsed >= frameInterval)
                    {
                        var lkFrame = new LiveKit.Rtc.VideoFrame(
                            _targetWidth, _targetHeight, VideoBufferType.Rgba, captured.Data);

                        // The timestamp is Unix time in microseconds, that is, milliseconds times
                        // 1000.
                        _lkSource.CaptureFrame(lkFrame, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() * 1000, VideoRotation._0);
                        // Restarting here measures the interval from the last push, not from the
                        // last capture.
                        sw.Restart();
                    }
                    // A delivered frame skips the stream-error check below.
                    continue;
                }

                // With no frame and no stream error, the loop polls again right away; a stream
                // error ends the loop.
                if (PipeWireCapture.IsStreamError)
                {
                    hadError = true;
                    break;
                }
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                // Errors raised while not cancelled are logged, and the loop keeps polling.
                _logger.LogError(ex, "Screen capture frame error.");
            }
        }

        // Stopped is raised only after a stream error, never after cancellation. It runs on the
        // thread pool so that a handler can call Dispose, which waits on this task, without
        // waiting on itself.
        if (hadError)
            _ = Task.Run(() => Stopped?.Invoke());
    }

    // ------------------------------------------------------------------ //
    //  IScreenCaptureSource implementation                                //
    // ------------------------------------------------------------------ //

    public event Action<RtcVideoFrame>? FrameAvailable;

    /// <summary>
    /// Raised by the capture loop when the native stream reports an error.
    /// </summary>
    public event Action? Stopped;

    public int Width { get; private set; }
    public int Height { get; private set; }

    /// <summary>
    /// Every track created here draws from the one LiveKit source that the loop feeds.
    /// </summary>
    public LocalVideoTrack CreateTrack() => _lkSource.CreateTrack("screenshare");

    /// <summary>
    /// Ends the loop and waits for it, but releases nothing; Dispose is still needed for the
    /// connection, the descriptor and the native stream.
    /// </summary>
    public async ValueTask StopAsync()
    {
        _cts.Cancel();
        if (_captureTask != null)
        {
            try
            {
                // An OperationCanceledException escaping the loop is treated as a normal stop.
                await _captureTask.ConfigureAwait(false);
            }
            catch (OperationCanceledException) { }
        }
    }

    public void Dispose()
    {
        // Cancelling first lets the loop's while condition end it before the wait below.
        _cts.Cancel();
        // The loop may be mid-frame; it ends before the source and the native stream are released.
        try { _captureTask.Wait(); } catch (AggregateException) { }
        // Disposed only after the loop has stopped submitting frames to it.
        _lkSource.Dispose();
        _cts.Dispose();
        // PipeWireCapture is used through static members, so Reset clears stream state shared
        // across the process. It runs before the connection and the descriptor are closed.
        PipeWireCapture.Reset();
        _connection.Dispose();
        _pipeWireFd.Dispose();
    }

    // ------------------------------------------------------------------ //
    //  Helpers                                                             //
    // ------------------------------------------------------------------ //

    private sealed class PortalRequestState(object tcs)
    {
        /// <summary>
        /// Held as object so that one state type serves the string, bool and tuple completion
        /// sources.
        /// </summary>
        public object Tcs { get; } = tcs;
        /// <summary>
        /// Volatile because it is written after the method reply, while the match reader may read
        /// it on the connection's message-handling thread.
        /// </summary>
        public volatile string? HandlePath;
    }
}
