/*
 * Declares the contract for screen-capture sources and the native libyuv entry points used to
 * scale and convert pixel buffers. A source is an IVideoSource that can also build a LiveKit
 * track, stop asynchronously and raise Stopped.
 */
using System.Runtime.InteropServices;

namespace Evlatia.Charon.Client.Rtc.Internal.Video.ScreenCapture
{
    // Common contract for screen capture sources.
    internal interface IScreenCaptureSource : IVideoSource, System.IDisposable
    {
        LiveKit.Rtc.LocalVideoTrack CreateTrack();
        System.Threading.Tasks.ValueTask StopAsync();
        event System.Action? Stopped;
    }



    internal static class LibYuv
    {
        /// <summary>
        /// The OS loader resolves this file name, so this versioned libyuv shared object must be on
        /// the library search path.
        /// </summary>
        private const string Lib = "libyuv.so.0";

        /// <summary>
        /// The raw pointers and Cdecl follow the C signatures. Callers must pin their buffers and
        /// give every stride in bytes per row of that plane.
        /// </summary>
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern unsafe int ARGBScale(
            byte* src_argb, int src_stride_argb, int src_width, int src_height,
            byte* dst_argb, int dst_stride_argb, int dst_width, int dst_height, int filtering);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern unsafe int ARGBToI420(
            byte* src_argb, int src_stride_argb,
            byte* dst_y, int dst_stride_y,
            byte* dst_u, int dst_stride_u,
            byte* dst_v, int dst_stride_v,
            int width, int height);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern unsafe int ABGRToI420(
            byte* src_abgr, int src_stride_abgr,
            byte* dst_y, int dst_stride_y,
            byte* dst_u, int dst_stride_u,
            byte* dst_v, int dst_stride_v,
            int width, int height);

        /// <summary>
        /// Source and destination each take their three I420 planes separately. filtering is passed
        /// through as libyuv's filter mode number.
        /// </summary>
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        internal static extern unsafe int I420Scale(
            byte* src_y, int src_stride_y,
            byte* src_u, int src_stride_u,
            byte* src_v, int src_stride_v,
            int src_width, int src_height,
            byte* dst_y, int dst_stride_y,
            byte* dst_u, int dst_stride_u,
            byte* dst_v, int dst_stride_v,
            int dst_width, int dst_height,
            int filtering);
    }
}
