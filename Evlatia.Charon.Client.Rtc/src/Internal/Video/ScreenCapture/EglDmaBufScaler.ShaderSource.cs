using System.Runtime.InteropServices;

namespace Evlatia.Charon.Client.Rtc.Internal.Video.ScreenCapture;

internal static partial class EglDmaBufScaler
{
    /// <summary>Hands one GLSL source string (as UTF-8, with its length) to glShaderSource.</summary>
    private static unsafe void SetShaderSource(uint shader, string source)
    {
        nint text = Marshal.StringToCoTaskMemUTF8(source);
        try
        {
            int length = System.Text.Encoding.UTF8.GetByteCount(source);
            glShaderSource(shader, 1, &text, &length);
        }
        finally
        {
            Marshal.FreeCoTaskMem(text);
        }
    }
}
