/*
 * Captures the whole X11 root window with XGetImage on a background loop, swaps the red and blue
 * bytes of each pixel, and scales the frame when the requested size differs. Each frame goes to
 * FrameAvailable listeners and to a LiveKit video source. The constructor opens a display
 * connection only to read the root window's size and then closes it, while the loop opens its own
 * connection and keeps it until it ends. Each iteration copies the native image into a managed
 * array, frees the image after the frame is delivered, and sleeps for what remains of the frame
 * interval. Stopped is never raised, and Dispose waits for the loop before releasing the LiveKit
 * source.
 */
using System.Runtime.InteropServices;
using LiveKit.Proto;
using LiveKit.Rtc;

namespace Evlatia.Charon.Client.Rtc.Internal.Video.ScreenCapture;

/// <summary>
/// Direct X11 BGRA → RGBA screen capture via XGetImage.
/// </summary>
internal sealed class X11ScreenCaptureSource : IScreenCaptureSource
{
    /// <summary>
    /// Mirrors the leading fields of the native XImage in order. Only this prefix is read, so the
    /// trailing native fields are left out.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct XImage
    {
        public int Width, Height, XOffset, Format;
        public nint Data;
        public int ByteOrder, BitmapUnit, BitmapBitOrder, BitmapPad, Depth;
        public int BytesPerLine, BitsPerPixel;
    }

    /// <summary>
    /// Mirrors the native XWindowAttributes layout field by field. Only the first six fields are
    /// read, but the rest give the out buffer the full size that the native call writes into.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct XWindowAttributes
    {
        public int X, Y, Width, Height, BorderWidth, Depth;
        private readonly nint _visual, _root;
        private readonly int _class, _bitGravity, _winGravity, _backingStore;
        private readonly ulong _backingPlanes, _backingPixel;
        private readonly bool _saveUnder;
        private readonly nint _colormap;
        private readonly bool _mapInstalled;
        private readonly int _mapState;
        private readonly long _allEventMasks, _yourEventMask, _doNotPropagateMask;
        private readonly bool _overrideRedirect;
        private readonly nint _screen;
    }

    [DllImport("libX11", EntryPoint = "XOpenDisplay")]
    private static extern nint XOpenDisplay(string? displayName);

    [DllImport("libX11", EntryPoint = "XCloseDisplay")]
    private static extern void XCloseDisplay(nint display);

    [DllImport("libX11", EntryPoint = "XDefaultRootWindow")]
    private static extern nint XDefaultRootWindow(nint display);

    [DllImport("libX11", EntryPoint = "XGetWindowAttributes")]
    private static extern int XGetWindowAttributes(nint display, nint window, out XWindowAttributes attrs);

    [DllImport("libX11", EntryPoint = "XGetImage")]
    private static extern nint XGetImage(nint display, nint drawable, int x, int y, uint width, uint height, ulong planeMask, int format);

    [DllImport("libX11", EntryPoint = "XDestroyImage")]
    private static extern void XDestroyImage(nint ximage);

    private readonly int _nativeWidth;
    private readonly int _nativeHeight;
    private readonly TimeSpan _frameInterval;
    private readonly LiveKit.Rtc.VideoSource _lkSource;
    private readonly CancellationTokenSource _cts = new();
    private readonly Task _captureTask;
    /// <summary>
    /// Root window ID read in the constructor; the loop passes it to XGetImage over its own display
    /// connection.
    /// </summary>
    private readonly nint _captureTarget;

    /// <summary>
    /// All bits are set, so XGetImage returns every bit plane.
    /// </summary>
    private const ulong AllPlanes = 0xFFFFFFFFFFFFFFFF;
    private const int ZPixmap = 2;

    public event Action<RtcVideoFrame>? FrameAvailable;
    /// <summary>
    /// Empty accessors, so handlers are discarded and Stopped never fires for this source.
    /// </summary>
    public event Action? Stopped
    {
        add { }
        remove { }
    }
    public int Width { get; private set; }
    public int Height { get; private set; }
    public LiveKit.Rtc.LocalVideoTrack CreateTrack() => _lkSource.CreateTrack("screenshare");

    public X11ScreenCaptureSource(int framerate, int? targetWidth, int? targetHeight)
    {
        var display = XOpenDisplay(null);
        if (display == nint.Zero)
            throw new InvalidOperationException("Cannot open X11 display. Ensure DISPLAY is set.");

        try
        {
            var rootWindow = XDefaultRootWindow(display);
            // Only the root window's Width and Height are taken, and they set the grab size for
            // every frame.
            XGetWindowAttributes(display, rootWindow, out var attrs);
            _nativeWidth = attrs.Width;
            _nativeHeight = attrs.Height;
            _captureTarget = rootWindow;
        }
        finally
        {
            XCloseDisplay(display);
        }

        // An explicit target size wins. For example, a 2560x1440 root with a target of 1280x720
        // has every frame scaled to 1280x720.
        Width = targetWidth ?? _nativeWidth;
        Height = targetHeight ?? _nativeHeight;
        // For example, 30 fps gives 33.3 ms between the starts of successive grabs.
        _frameInterval = TimeSpan.FromMilliseconds(1000.0 / framerate);
        _lkSource = new LiveKit.Rtc.VideoSource(Width, Height);
        _captureTask = Task.Run(() => CaptureLoopAsync(_cts.Token));
    }

    private async Task CaptureLoopAsync(CancellationToken ct)
    {
        // A separate connection owned by the loop. If it cannot be opened, the task ends without
        // producing any frames.
        var display = XOpenDisplay(null);
        if (display == nint.Zero)
            return;

        try
        {
            while (!ct.IsCancellationRequested)
            {
                var start = DateTime.UtcNow;
                // Grabs the full native-size root window each time, whatever the target size.
                var ximagePtr = XGetImage(
                    display,
                    _captureTarget,
                    0,
                    0,
                    (uint)_nativeWidth,
                    (uint)_nativeHeight,
                    AllPlanes,
                    ZPixmap);

                if (ximagePtr != nint.Zero)
                {
                    try
                    {
                        var ximage = Marshal.PtrToStructure<XImage>(ximagePtr);
                        // Bytes per line can include row padding, so the copy size is based on it
                        // rather than on width times 4.
                        var totalSize = ximage.Height * ximage.BytesPerLine;
                        var bgraData = new byte[totalSize];
                        Marshal.Copy(ximage.Data, bgraData, 0, totalSize);

                        ConvertBgraToRgba(bgraData);
                        // Returns the same array when the sizes match, and a new scaled array
                        // otherwise.
                        var scaled = ScaleRgba(bgraData, ximage.Width, ximage.Height, Width, Height);

                        var rtcFrame = new RtcVideoFrame(scaled, Width, Height, RtcVideoFormat.Rgba);
                        FrameAvailable?.Invoke(rtcFrame);

                        var lkFrame = new LiveKit.Rtc.VideoFrame(Width, Height, VideoBufferType.Rgba, scaled);
                        // The timestamp is in microseconds, that is, milliseconds times 1000.
                        _lkSource.CaptureFrame(lkFrame, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() * 1000, VideoRotation._0);
                    }
                    finally
                    {
                        // Freed after the frame has been copied and delivered, and also if a
                        // handler throws.
                        XDestroyImage(ximagePtr);
                    }
                }

                // The sleep covers only what is left of the interval. With a 33.3 ms interval and
                // a 10 ms grab, it waits 23.3 ms, and a grab slower than the interval loops again
                // immediately.
                var elapsed = DateTime.UtcNow - start;
                var wait = _frameInterval - elapsed;
                if (wait > TimeSpan.Zero)
                {
                    try
                    {
                        // Cancellation during the wait returns, and the finally block then closes
                        // the display.
                        await Task.Delay(wait, ct).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) { return; }
                }
            }
        }
        finally
        {
            XCloseDisplay(display);
        }
    }

    private unsafe byte[] ScaleRgba(byte[] src, int srcW, int srcH, int dstW, int dstH)
    {
        // When the size already matches, src itself is returned without a copy.
        if (srcW == dstW && srcH == dstH)
            return src;

        // Four bytes per RGBA pixel; for example, 1280x720 needs 3,686,400 bytes.
        var dstSize = dstW * dstH * 4;
        // Each frame gets its own buffer, since a consumer may keep a frame while the next is captured.
        var scaled = new byte[dstSize];

        fixed (byte* pSrc = src)
        fixed (byte* pDst = scaled)
        {
            // Filter mode 3 = box filter
            LibYuv.ARGBScale(pSrc, srcW * 4, srcW, srcH, pDst, dstW * 4, dstW, dstH, 3);
        }
        return scaled;
    }

    private static void ConvertBgraToRgba(byte[] data)
    {
        // Stepping by 4 and stopping before the last 3 bytes keeps i + 2 in range. B,G,R,A becomes
        // R,G,B,A, and any trailing partial pixel is left unchanged.
        for (var i = 0; i < data.Length - 3; i += 4)
        {
            (data[i], data[i + 2]) = (data[i + 2], data[i]);
        }
    }

    /// <summary>
    /// Waits for the loop to end but keeps the LiveKit source; Dispose is still needed to release
    /// it.
    /// </summary>
    public async ValueTask StopAsync()
    {
        _cts.Cancel();
        try { await _captureTask.ConfigureAwait(false); } catch (OperationCanceledException) { }
    }

    public void Dispose()
    {
        _cts.Cancel();
        // The loop may be mid-frame; it ends before the source it submits to is disposed.
        try { _captureTask.Wait(); } catch (AggregateException) { }
        // Disposed only after the loop has stopped submitting frames to it.
        _lkSource.Dispose();
        _cts.Dispose();
    }
}
