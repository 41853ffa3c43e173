using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Win32.SafeHandles;
using static Evlatia.Charon.Client.Rtc.Internal.Video.ScreenCapture.PipeWireNative;

namespace Evlatia.Charon.Client.Rtc.Internal.Video.ScreenCapture;

internal static partial class PipeWireNative
{
    /// <summary>
    /// struct spa_hook: the list link (next, prev), the callbacks (funcs, data), removed and priv.
    /// PipeWire keeps its address while the listener is registered, so it must live in native memory.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct SpaHook
    {
        internal nint LinkNext;
        internal nint LinkPrev;
        internal nint Funcs;
        internal nint Data;
        internal nint Removed;
        internal nint Priv;
    }

    [DllImport("libc.so.6", SetLastError = true)]
    internal static extern int dup(int fd);
}

/// <summary>
/// The one PipeWire stream of a portal screen cast. SetRemote starts a thread loop whose context is
/// connected on the portal's fd; the first CaptureFrame for a node connects the stream to it, offering
/// the raw formats PipeWireNative lists; each CaptureFrame then takes the newest buffer and returns it
/// as RGBA of the asked size. Calls come from one capture thread (the EGL context of DMA-BUF scaling is
/// bound to it); all state is static because the portal hands out one remote per share.
/// </summary>
internal static unsafe class PipeWireCapture
{
    private const ulong DrmFormatModInvalid = 0x00FFFFFFFFFFFFFF;

    private static readonly object Sync = new();
    private static ILogger _logger = NullLogger.Instance;
    private static nint _loop, _context, _core, _stream;
    private static SpaHook* _hook;
    private static PwStreamEvents* _events;
    private static uint _node;
    private static long _frameWaitNs;

    // The negotiated format, written by the param_changed callback with the loop lock held.
    private static uint _format;
    private static int _width, _height;
    private static ulong _modifier = DrmFormatModInvalid;
    private static volatile bool _streamError;

    /// <summary>True once the stream reported an error; the capture loop then ends.</summary>
    internal static bool IsStreamError => _streamError;

    internal static void SetRemote(SafeFileHandle fd, int framerate, ILogger? logger)
    {
        Reset();
        lock (Sync)
        {
            _logger = logger ?? NullLogger.Instance;
            EglDmaBufScaler.Logger = _logger;
            // CaptureFrame waits at most one frame interval for a new buffer.
            _frameWaitNs = 1_000_000_000L / (framerate > 0 ? framerate : 60);
            pw_init(null, null);
            _loop = pw_thread_loop_new("evlatia-screencast", null);
            if (_loop != 0)
                _context = pw_context_new(pw_thread_loop_get_loop(_loop), null, 0);
            if (_context == 0 || pw_thread_loop_start(_loop) < 0)
                Fail("PipeWire thread loop could not start.");
            pw_thread_loop_lock(_loop);
            // PipeWire owns the fd it connects on; a duplicate leaves the portal's handle to its owner.
            _core = pw_context_connect_fd(_context, dup((int)fd.DangerousGetHandle()), null, 0);
            pw_thread_loop_unlock(_loop);
            if (_core == 0)
                Fail("PipeWire remote connection failed.");
        }
    }

    private static void Fail(string message)
    {
        ResetLocked();
        throw new InvalidOperationException(message);
    }

    /// <summary>
    /// The newest frame of the node's stream scaled to width x height (the stream's size where one is
    /// not positive), or null when no new frame came within one frame interval.
    /// </summary>
    internal static RtcVideoFrame? CaptureFrame(uint node, int width, int height)
    {
        lock (Sync)
        {
            if (_core == 0 || _streamError)
                return null;
            pw_thread_loop_lock(_loop);
            try
            {
                if ((_stream == 0 || _node != node) && !ConnectStream(node))
                {
                    _streamError = true;
                    return null;
                }
                nint buffer = DequeueNewest();
                if (buffer == 0)
                {
                    TimeSpec deadline = default;
                    pw_thread_loop_get_time(_loop, ref deadline, _frameWaitNs);
                    pw_thread_loop_timed_wait_full(_loop, ref deadline);
                    if ((buffer = DequeueNewest()) == 0)
                        return null;
                }
                try
                {
                    return ReadBuffer((PwBuffer*)buffer, width, height);
                }
                finally
                {
                    pw_stream_queue_buffer(_stream, buffer);
                }
            }
            finally
            {
                pw_thread_loop_unlock(_loop);
            }
        }
    }

    /// <summary>Stops the loop and frees the stream, core and context, so a later share starts clean.</summary>
    internal static void Reset()
    {
        lock (Sync)
            ResetLocked();
    }

    private static void ResetLocked()
    {
        // The loop stops first, so no callback runs while the objects are destroyed.
        if (_loop != 0) pw_thread_loop_stop(_loop);
        if (_stream != 0) pw_stream_destroy(_stream);
        if (_core != 0) pw_core_disconnect(_core);
        if (_context != 0) pw_context_destroy(_context);
        if (_loop != 0) pw_thread_loop_destroy(_loop);
        _stream = _core = _context = _loop = 0;
        _node = 0;
        _format = 0;
        _width = _height = 0;
        _streamError = false;
    }

    private static bool ConnectStream(uint node)
    {
        if (_stream != 0)
            pw_stream_destroy(_stream);
        _format = 0;
        _width = _height = 0;
        nint props = pw_properties_new("media.type", "Video", "media.category", "Capture", "media.role", "Screen", 0);
        _stream = pw_stream_new(_core, "evlatia-screencast", props);
        if (_stream == 0)
        {
            _logger.LogWarning("pw_stream_new failed.");
            return false;
        }

        if (_hook == null)
        {
            _hook = (SpaHook*)NativeMemory.AllocZeroed((nuint)sizeof(SpaHook));
            _events = (PwStreamEvents*)NativeMemory.AllocZeroed((nuint)sizeof(PwStreamEvents));
            _events->Version = PwVersionStreamEvents;
            _events->StateChanged = (nint)(delegate* unmanaged[Cdecl]<nint, int, int, nint, void>)&OnStateChanged;
            _events->ParamChanged = (nint)(delegate* unmanaged[Cdecl]<nint, uint, nint, void>)&OnParamChanged;
            _events->Process = (nint)(delegate* unmanaged[Cdecl]<nint, void>)&OnProcess;
        }
        *_hook = default;
        pw_stream_add_listener(_stream, ref *_hook, ref *_events, 0);

        byte[] pod = BuildEnumFormat();
        fixed (byte* p = pod)
        {
            void* param = p;
            int rc = pw_stream_connect(_stream, PwDirectionInput, node,
                PwStreamFlagAutoconnect | PwStreamFlagMapBuffers, &param, 1);
            if (rc < 0)
            {
                _logger.LogWarning("pw_stream_connect to node {Node} failed ({Rc}).", node, rc);
                return false;
            }
        }
        _node = node;
        return true;
    }

    /// <summary>Takes every queued buffer and gives all but the newest straight back.</summary>
    private static nint DequeueNewest()
    {
        nint newest = 0;
        for (nint next; (next = pw_stream_dequeue_buffer(_stream)) != 0;)
        {
            if (newest != 0)
                pw_stream_queue_buffer(_stream, newest);
            newest = next;
        }
        return newest;
    }

    private static RtcVideoFrame? ReadBuffer(PwBuffer* pwBuffer, int width, int height)
    {
        var buffer = (SpaBuffer*)pwBuffer->Buffer;
        if (buffer == null || buffer->NDatas == 0 || _width <= 0 || _height <= 0)
            return null;
        var data = (SpaData*)buffer->Datas;
        var chunk = (SpaChunk*)data->Chunk;
        int dstW = width > 0 ? width : _width, dstH = height > 0 ? height : _height;
        int stride = chunk->Stride > 0 ? chunk->Stride : _width * 4;

        if (data->Type == SpaDataDmaBuf)
        {
            var scaled = new byte[dstW * dstH * 4];
            if (EglDmaBufScaler.Scale((int)data->Fd, _width, _height, stride, EglDmaBufScaler.SpaFormatToDrmFourcc(_format),
                    _modifier, (int)chunk->Offset, dstW, dstH, scaled))
                return new RtcVideoFrame(scaled, dstW, dstH, RtcVideoFormat.Rgba);
            // Without EGL the buffer is mapped and read by the CPU below.
        }

        long needed = (long)stride * (_height - 1) + _width * 4;
        if (chunk->Offset + needed > data->MaxSize)
            return null;

        // MemPtr and mapped MemFd buffers carry their address; others are mapped here for the read.
        if (data->Data != 0)
            return ReadPixels((byte*)data->Data + chunk->Offset, needed, stride, dstW, dstH);

        nuint length = data->MapOffset + data->MaxSize;
        nint map = mmap(0, length, ProtRead, MapShared, (int)data->Fd, 0);
        if (map == MapFailed)
            return null;
        bool dmaBuf = data->Type == SpaDataDmaBuf;
        var sync = new DmaBufSync { Flags = DmaBufSyncStart | DmaBufSyncRead };
        try
        {
            if (dmaBuf)
                ioctl((int)data->Fd, DmaBufIoctlSync, ref sync);
            return ReadPixels((byte*)map + data->MapOffset + chunk->Offset, needed, stride, dstW, dstH);
        }
        finally
        {
            if (dmaBuf)
            {
                sync.Flags = DmaBufSyncEnd | DmaBufSyncRead;
                ioctl((int)data->Fd, DmaBufIoctlSync, ref sync);
            }
            munmap(map, length);
        }
    }

    private static RtcVideoFrame ReadPixels(byte* src, long length, int stride, int dstW, int dstH) =>
        new(ToRgba(new ReadOnlySpan<byte>(src, (int)length), stride, _width, _height, _format, dstW, dstH), dstW, dstH, RtcVideoFormat.Rgba);

    /// <summary>
    /// Reads a width x height picture of 4-byte pixels in the given SPA format (rows stride bytes apart)
    /// into packed RGBA, with alpha 255 for the x formats, then box-scales it to dstW x dstH.
    /// </summary>
    internal static byte[] ToRgba(ReadOnlySpan<byte> src, int stride, int width, int height, uint format, int dstW, int dstH)
    {
        // Where R, G, B and A sit within each source pixel.
        var (r, g, b, a) = format switch
        {
            SpaVideoFormatRGBA or SpaVideoFormatRGBx => (0, 1, 2, 3),
            SpaVideoFormatARGB or SpaVideoFormatXRGB => (1, 2, 3, 0),
            _ => (2, 1, 0, 3), // BGRA, BGRx
        };
        bool opaque = format is SpaVideoFormatRGBx or SpaVideoFormatBGRx or SpaVideoFormatXRGB;
        int rowBytes = width * 4;
        var rgba = new byte[rowBytes * height];
        for (int y = 0; y < height; y++)
        {
            var row = src.Slice(y * stride, rowBytes);
            var dst = rgba.AsSpan(y * rowBytes, rowBytes);
            for (int x = 0; x < rowBytes; x += 4)
            {
                dst[x] = row[x + r];
                dst[x + 1] = row[x + g];
                dst[x + 2] = row[x + b];
                dst[x + 3] = opaque ? (byte)255 : row[x + a];
            }
        }
        if (width == dstW && height == dstH)
            return rgba;

        var scaled = new byte[dstW * dstH * 4];
        fixed (byte* s = rgba)
        fixed (byte* d = scaled)
            LibYuv.ARGBScale(s, rowBytes, width, height, d, dstW * 4, dstW, dstH, 3);
        return scaled;
    }

    /// <summary>The EnumFormat offered when connecting: raw video, any size, BGRx preferred.</summary>
    internal static byte[] BuildEnumFormat()
    {
        var pod = new PodWriter(SpaTypeObjectFormat, SpaParamEnumFormat);
        pod.Id(SpaFormatMediaType, SpaMediaTypeVideo);
        pod.Id(SpaFormatMediaSubtype, SpaMediaSubtypeRaw);
        // An enum choice starts with its default, then lists every allowed value.
        pod.IdChoice(SpaFormatVideoFormat,
        [
            SpaVideoFormatBGRx, SpaVideoFormatBGRx, SpaVideoFormatBGRA, SpaVideoFormatRGBA,
            SpaVideoFormatRGBx, SpaVideoFormatXRGB, SpaVideoFormatARGB,
        ]);
        return pod.ToArray();
    }

    /// <summary>The Buffers param sent once the format is known: memory, memfd or DMA-BUF data.</summary>
    internal static byte[] BuildBuffersParam()
    {
        var pod = new PodWriter(SpaTypeObjectParamBuffers, SpaParamBuffers);
        pod.Int(SpaParamBuffersDataType, (1 << (int)SpaDataMemPtr) | (1 << (int)SpaDataMemFd) | (1 << (int)SpaDataDmaBuf));
        return pod.ToArray();
    }

    /// <summary>
    /// Reads video format, size and modifier from a Format object pod (a choice counts as its default);
    /// false unless it holds a format and a positive size.
    /// </summary>
    internal static bool TryParseFormat(ReadOnlySpan<byte> pod, out uint format, out int width, out int height, out ulong modifier)
    {
        format = 0;
        width = height = 0;
        modifier = DrmFormatModInvalid;
        int headerSize = sizeof(SpaPodObject);
        if (pod.Length < headerSize || MemoryMarshal.Read<SpaPod>(pod).Type != SpaTypeObject)
            return false;
        int end = (int)Math.Min(pod.Length, sizeof(SpaPod) + (long)MemoryMarshal.Read<SpaPod>(pod).Size);
        // Each property: key, flags, then a value pod padded to 8 bytes.
        for (int offset = headerSize; offset + 16 <= end;)
        {
            uint key = U32(pod, offset);
            var value = MemoryMarshal.Read<SpaPod>(pod[(offset + 8)..]);
            if (offset + 16 + (long)value.Size > end)
                break;
            var body = pod.Slice(offset + 16, (int)value.Size);
            uint type = value.Type;
            if (type == SpaTypeChoice && body.Length >= sizeof(SpaPodChoiceBody))
            {
                var child = MemoryMarshal.Read<SpaPod>(body[8..]);
                type = child.Type;
                body = body[sizeof(SpaPodChoiceBody)..];
                body = body[..Math.Min(body.Length, (int)child.Size)];
            }
            if (key == SpaFormatVideoFormat && type == SpaTypeId && body.Length >= 4)
                format = U32(body, 0);
            else if (key == SpaFormatVideoSize && type == SpaTypeRectangle && body.Length >= 8)
                (width, height) = ((int)U32(body, 0), (int)U32(body, 4));
            else if (key == SpaFormatVideoModifier && type == SpaTypeLong && body.Length >= 8)
                modifier = BinaryPrimitives.ReadUInt64LittleEndian(body);
            offset += 16 + (int)((value.Size + 7) & ~7u);
        }
        return format != 0 && width > 0 && height > 0;
    }

    private static uint U32(ReadOnlySpan<byte> span, int offset) => BinaryPrimitives.ReadUInt32LittleEndian(span[offset..]);

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static void OnStateChanged(nint data, int oldState, int state, nint error)
    {
        if (state == PwStreamStateError)
        {
            _streamError = true;
            _logger.LogWarning("PipeWire stream error: {Error}", Marshal.PtrToStringUTF8(error));
        }
        pw_thread_loop_signal(_loop, 0);
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static void OnParamChanged(nint data, uint id, nint param)
    {
        if (id != SpaParamFormat || param == 0)
            return;
        var pod = new ReadOnlySpan<byte>((void*)param, sizeof(SpaPod) + (int)((SpaPod*)param)->Size);
        if (!TryParseFormat(pod, out _format, out _width, out _height, out _modifier))
            return;
        byte[] buffers = BuildBuffersParam();
        fixed (byte* p = buffers)
        {
            void* bufferParam = p;
            pw_stream_update_params(_stream, &bufferParam, 1);
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static void OnProcess(nint data) => pw_thread_loop_signal(_loop, 0);

    /// <summary>Writes one SPA object pod with its properties (little-endian, 8-byte aligned).</summary>
    private sealed class PodWriter
    {
        private readonly MemoryStream _stream = new();
        private readonly BinaryWriter _writer;

        public PodWriter(uint objectType, uint id)
        {
            _writer = new BinaryWriter(_stream);
            _writer.Write(0u); // body size, filled in by ToArray
            _writer.Write(SpaTypeObject);
            _writer.Write(objectType);
            _writer.Write(id);
        }

        public void Id(uint key, uint value) => Scalar(key, SpaTypeId, value);

        public void Int(uint key, int value) => Scalar(key, SpaTypeInt, (uint)value);

        private void Scalar(uint key, uint type, uint value)
        {
            _writer.Write(key);
            _writer.Write(0u);
            _writer.Write(4u);
            _writer.Write(type);
            _writer.Write(value);
            _writer.Write(0u);
        }

        public void IdChoice(uint key, uint[] values)
        {
            _writer.Write(key);
            _writer.Write(0u);
            _writer.Write((uint)(sizeof(SpaPodChoiceBody) + 4 * values.Length));
            _writer.Write(SpaTypeChoice);
            _writer.Write(SpaChoiceEnum);
            _writer.Write(0u);
            _writer.Write(4u);
            _writer.Write(SpaTypeId);
            foreach (uint value in values)
                _writer.Write(value);
            if (values.Length % 2 == 1)
                _writer.Write(0u);
        }

        public byte[] ToArray()
        {
            _writer.Flush();
            byte[] pod = _stream.ToArray();
            BinaryPrimitives.WriteUInt32LittleEndian(pod, (uint)(pod.Length - sizeof(SpaPod)));
            return pod;
        }
    }
}
