using Microsoft.Extensions.Logging;

namespace Evlatia.Charon.Client.Rtc.Internal.Video.ScreenCapture;

internal static class ScreenCaptureFactory
{
    internal static async Task<IScreenCaptureSource> CreateCaptureSourceAsync(
        int framerate,
        int? targetWidth,
        int? targetHeight,
        string? parentWindowHandle,
        CancellationToken cancellationToken,
        ILogger? logger = null)
    {
        // Try XDG Desktop Portal + PipeWire first.
        if (PortalScreenCaptureSource.IsPortalAvailable())
        {
            return await PortalScreenCaptureSource.CreateAsync(
                framerate, targetWidth, targetHeight, parentWindowHandle, cancellationToken, logger);
        }

        // Fall back to direct X11 capture (no portal / PipeWire required).
        return new X11ScreenCaptureSource(framerate, targetWidth, targetHeight);
    }
}
