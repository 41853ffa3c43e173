/*
 * Declares the native surface for reading a PipeWire video stream: imports from libpipewire and
 * libc, the numeric ids they use, and struct layouts for reading the buffers they hand back. A
 * caller initialises PipeWire, runs a thread loop, builds a context and a core on an open file
 * descriptor, and creates a stream with properties and an event table. It connects the stream with
 * format pods, then dequeues buffers and walks PwBuffer, SpaBuffer, SpaData and SpaChunk to reach
 * the pixels. Pixels are reached through a pointer PipeWire already mapped, through mmap, or
 * through a dma-buf bracketed by ioctl syncs; each buffer is then queued back.
 */
using System.Runtime.InteropServices;

namespace Evlatia.Charon.Client.Rtc.Internal.Video.ScreenCapture;

internal static partial class PipeWireNative
{
    /// <summary>
    /// Every PipeWire import below loads this versioned shared-object name, so a missing PipeWire
    /// 0.3 client library fails only at the first call.
    /// </summary>
    private const string LibPw = "libpipewire-0.3.so.0";

    internal const uint SpaTypeId = 3;
    internal const uint SpaTypeInt = 4;
    internal const uint SpaTypeLong = 5;
    internal const uint SpaTypeRectangle = 10;
    internal const uint SpaTypeObject = 15;
    internal const uint SpaTypeChoice = 19;
    /// <summary>
    /// These object ids go in SpaPodObjectBody.Type when a pod is built; the matching param ids
    /// below go in its Id.
    /// </summary>
    internal const uint SpaTypeObjectFormat = 262147;
    internal const uint SpaTypeObjectParamBuffers = 262148;

    internal const uint SpaParamEnumFormat = 3;
    internal const uint SpaParamFormat = 4;
    internal const uint SpaParamBuffers = 5;
    internal const uint SpaParamBuffersDataType = 6;

    internal const uint SpaFormatMediaType = 1;
    internal const uint SpaFormatMediaSubtype = 2;
    internal const uint SpaFormatVideoFormat = 131073;
    internal const uint SpaFormatVideoModifier = 131074;
    internal const uint SpaFormatVideoSize = 131075;

    internal const uint SpaMediaTypeVideo = 2;
    internal const uint SpaMediaSubtypeRaw = 1;

    /// <summary>
    /// The fields are declared out of numeric order, so code must compare by value, never by
    /// position.
    /// </summary>
    internal const uint SpaVideoFormatBGRx = 8;
    internal const uint SpaVideoFormatBGRA = 12;
    internal const uint SpaVideoFormatRGBA = 11;
    internal const uint SpaVideoFormatRGBx = 7;
    internal const uint SpaVideoFormatXRGB = 9;
    internal const uint SpaVideoFormatARGB = 13;

    internal const uint SpaChoiceEnum = 3;

    /// <summary>
    /// These values come back in SpaData.Type and decide how a reader reaches the pixels: through
    /// Data, or by mapping Fd.
    /// </summary>
    internal const uint SpaDataMemPtr = 1;
    internal const uint SpaDataMemFd = 2;
    internal const uint SpaDataDmaBuf = 3;

    /// <summary>
    /// Bits are ORed into pw_stream_connect's flags; bit 1 is left clear.
    /// </summary>
    internal const uint PwStreamFlagAutoconnect = 1 << 0;
    internal const uint PwStreamFlagMapBuffers = 1 << 2;

    internal const int PwDirectionInput = 0;

    /// <summary>
    /// Values reported to the StateChanged callback; the error state is the only negative one.
    /// </summary>
    internal const int PwStreamStatePaused = 2;
    internal const int PwStreamStateStreaming = 3;
    internal const int PwStreamStateError = -1;

    /// <summary>
    /// Stored in PwStreamEvents.Version so PipeWire knows how many callback slots the table holds.
    /// </summary>
    internal const uint PwVersionStreamEvents = 2;

    /// <summary>
    /// Start is zero, so a begin-read sync is Start|Read = 1 and an end-read sync is End|Read = 5.
    /// </summary>
    internal const ulong DmaBufSyncRead = 1UL << 0;
    internal const ulong DmaBufSyncStart = 0;
    internal const ulong DmaBufSyncEnd = 1UL << 2;

    /// <summary>
    /// Request code handed to ioctl together with a DmaBufSync value.
    /// </summary>
    internal const uint DmaBufIoctlSync = 0x40086200;

    /// <summary>
    /// Used as mmap's prot and flags arguments.
    /// </summary>
    internal const int ProtRead = 0x1;
    internal const int ProtWrite = 0x2;
    internal const int MapShared = 0x01;

    /// <summary>
    /// Both pointers may be null; PipeWire needs this before any other pw_ call.
    /// </summary>
    [DllImport(LibPw, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe void pw_init(void* argc, void* argv);

    [DllImport(LibPw, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe nint pw_thread_loop_new(
        [MarshalAs(UnmanagedType.LPStr)] string name, void* props);

    [DllImport(LibPw, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void pw_thread_loop_destroy(nint loop);

    [DllImport(LibPw, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint pw_thread_loop_get_loop(nint loop);

    [DllImport(LibPw, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int pw_thread_loop_start(nint loop);

    [DllImport(LibPw, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void pw_thread_loop_stop(nint loop);

    [DllImport(LibPw, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void pw_thread_loop_lock(nint loop);

    [DllImport(LibPw, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void pw_thread_loop_unlock(nint loop);

    [DllImport(LibPw, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void pw_thread_loop_signal(nint loop, int waitForAccept);

    /// <summary>
    /// The deadline is absolute: fill the TimeSpec with pw_thread_loop_get_time first, then wait
    /// while holding the loop lock.
    /// </summary>
    [DllImport(LibPw, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int pw_thread_loop_timed_wait_full(nint loop, ref TimeSpec absTime);

    [DllImport(LibPw, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void pw_thread_loop_get_time(nint loop, ref TimeSpec ts, long timeout_ns);

    [DllImport(LibPw, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe nint pw_context_new(nint mainLoop, void* props, nuint userDataSize);

    [DllImport(LibPw, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void pw_context_destroy(nint ctx);

    /// <summary>
    /// Returns the core handle that pw_stream_new takes and pw_core_disconnect releases.
    /// </summary>
    [DllImport(LibPw, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe nint pw_context_connect_fd(
        nint ctx, int fd, void* props, nuint userDataSize);

    [DllImport(LibPw, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void pw_core_disconnect(nint core);

    /// <summary>
    /// This C variadic list must end with a null pointer, so callers pass zero as sentinel after
    /// exactly three key/value pairs.
    /// </summary>
    [DllImport(LibPw, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint pw_properties_new(
        [MarshalAs(UnmanagedType.LPStr)] string key1, [MarshalAs(UnmanagedType.LPStr)] string val1,
        [MarshalAs(UnmanagedType.LPStr)] string key2, [MarshalAs(UnmanagedType.LPStr)] string val2,
        [MarshalAs(UnmanagedType.LPStr)] string key3, [MarshalAs(UnmanagedType.LPStr)] string val3,
        nint sentinel);

    [DllImport(LibPw, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint pw_stream_new(nint core,
        [MarshalAs(UnmanagedType.LPStr)] string name, nint props);

    [DllImport(LibPw, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void pw_stream_destroy(nint stream);

    [DllImport(LibPw, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void pw_stream_add_listener(
        nint stream, ref SpaHook listener, ref PwStreamEvents events, nint data);

    /// <summary>
    /// params points to nParams pod pointers, for example the EnumFormat objects built from the
    /// types above.
    /// </summary>
    [DllImport(LibPw, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe int pw_stream_connect(
        nint stream, int direction, uint nodeId, uint flags, void** @params, uint nParams);

    /// <summary>
    /// Returns zero when no buffer is ready; each non-zero result has to be handed back through
    /// pw_stream_queue_buffer.
    /// </summary>
    [DllImport(LibPw, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint pw_stream_dequeue_buffer(nint stream);

    [DllImport(LibPw, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void pw_stream_queue_buffer(nint stream, nint pwBuffer);

    [DllImport(LibPw, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe int pw_stream_update_params(nint stream, void** @params, uint nParams);

    /// <summary>
    /// On failure the result equals MapFailed and errno is kept for Marshal.GetLastWin32Error.
    /// </summary>
    [DllImport("libc.so.6", SetLastError = true)]
    internal static extern nint mmap(nint addr, nuint length, int prot, int flags, int fd, long offset);

    [DllImport("libc.so.6", SetLastError = true)]
    internal static extern int munmap(nint addr, nuint length);

    [DllImport("libc.so.6", SetLastError = true)]
    internal static extern int ioctl(int fd, uint request, ref DmaBufSync arg);

    internal static readonly nint MapFailed = new(-1);

    /// <summary>
    /// Buffer points to a SpaBuffer; only the leading fields are declared, so read it through a
    /// pointer and never copy it into native memory.
    /// </summary>
    internal struct PwBuffer
    {
        internal nint Buffer;
        internal nint UserData;
        internal ulong Size;
    }

    /// <summary>
    /// Datas points to NDatas consecutive SpaData entries.
    /// </summary>
    internal struct SpaBuffer
    {
        internal uint NMetas;
        internal uint NDatas;
        internal nint Metas;
        internal nint Datas;
    }

    /// <summary>
    /// Offset and Size give the valid bytes inside the data region; Stride is the row pitch.
    /// </summary>
    internal struct SpaChunk
    {
        internal uint Offset;
        internal uint Size;
        internal int Stride;
        internal int Flags;
    }

    /// <summary>
    /// With default sequential layout on 64-bit this struct is 40 bytes: 4+4+8+4+4+8+8.
    /// </summary>
    internal struct SpaData
    {
        internal uint Type;
        internal uint Flags;
        internal long Fd;
        internal uint MapOffset;
        internal uint MaxSize;
        internal nint Data;
        internal nint Chunk;
    }

    internal struct DmaBufSync
    {
        internal ulong Flags;
    }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct SpaPod
    {
        internal uint Size;
        internal uint Type;
    }

    /// <summary>
    /// Type and Flags fill only the first eight of the 16 bytes, which leaves room for the child
    /// pod header that follows them.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 16)]
    internal struct SpaPodChoiceBody
    {
        internal uint Type;
        internal uint Flags;
    }

    [StructLayout(LayoutKind.Sequential, Size = 16)]
    internal struct SpaPodObject
    {
        internal SpaPod Pod;
        internal SpaPodObjectBody Body;
    }

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct SpaPodObjectBody
    {
        internal uint Type;
        internal uint Id;
    }

    /// <summary>
    /// A uint padded to 8 bytes plus eleven 8-byte pointers gives 8+88 = 96; a zero pointer leaves
    /// that callback unset.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 96)]
    internal struct PwStreamEvents
    {
        internal uint Version;
        internal nint Destroy;
        internal nint StateChanged;
        internal nint ControlInfo;
        internal nint IoChanged;
        internal nint ParamChanged;
        internal nint AddBuffer;
        internal nint RemoveBuffer;
        internal nint Process;
        internal nint Drained;
        internal nint Command;
        internal nint TriggerDone;
    }

    /// <summary>
    /// Two 64-bit fields, matching struct timespec on 64-bit Linux.
    /// </summary>
    internal struct TimeSpec
    {
        internal long Sec;
        internal long Nsec;
    }
}
