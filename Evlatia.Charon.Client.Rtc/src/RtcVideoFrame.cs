namespace Evlatia.Charon.Client.Rtc;

/// <summary>
/// A decoded video frame from a participant's camera or screen share.
/// </summary>
public sealed record RtcVideoFrame(
    byte[] Data,
    int Width,
    int Height,
    RtcVideoFormat Format
);
