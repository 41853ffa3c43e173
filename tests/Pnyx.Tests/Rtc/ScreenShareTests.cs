using Evlatia.Charon.Client.Rtc.Internal.Video.ScreenCapture;
using Xunit;
using static Evlatia.Charon.Client.Rtc.Internal.Video.ScreenCapture.PipeWireNative;

namespace Pnyx.Tests.Rtc;

/// <summary>The rules of the portal path's PipeWire stream that need no daemon.</summary>
public sealed class ScreenShareTests
{
    [Fact]
    public void Offered_format_defaults_to_BGRx_and_a_format_needs_a_size()
    {
        byte[] offer = PipeWireCapture.BuildEnumFormat();
        Assert.False(PipeWireCapture.TryParseFormat(offer, out uint format, out _, out _, out _));
        Assert.Equal(SpaVideoFormatBGRx, format);

        // The same object with a 640x360 size property appended is a complete format.
        byte[] size = [.. new uint[] { SpaFormatVideoSize, 0, 8, SpaTypeRectangle, 640, 360 }.SelectMany(BitConverter.GetBytes)];
        byte[] pod = [.. offer, .. size];
        BitConverter.TryWriteBytes(pod, (uint)pod.Length - 8);
        Assert.True(PipeWireCapture.TryParseFormat(pod, out format, out int width, out int height, out ulong modifier));
        Assert.Equal((SpaVideoFormatBGRx, 640, 360, 0x00FFFFFFFFFFFFFFUL), (format, width, height, modifier));
    }

    [Theory]
    [InlineData(SpaVideoFormatBGRx, new byte[] { 3, 2, 1, 9 }, new byte[] { 1, 2, 3, 255 })]
    [InlineData(SpaVideoFormatRGBA, new byte[] { 1, 2, 3, 9 }, new byte[] { 1, 2, 3, 9 })]
    [InlineData(SpaVideoFormatARGB, new byte[] { 9, 1, 2, 3 }, new byte[] { 1, 2, 3, 9 })]
    public void Memory_buffer_rows_are_read_past_their_padding_into_RGBA_then_scaled(uint format, byte[] pixel, byte[] rgba)
    {
        // 2x2 pixels, rows 12 bytes apart: 4 bytes of padding that must not be read.
        byte[] src = [.. pixel, .. pixel, 0xEE, 0xEE, 0xEE, 0xEE, .. pixel, .. pixel];
        Assert.Equal([.. rgba, .. rgba, .. rgba, .. rgba], PipeWireCapture.ToRgba(src, 12, 2, 2, format, 2, 2));
        Assert.Equal(rgba, PipeWireCapture.ToRgba(src, 12, 2, 2, format, 1, 1));
    }
}
