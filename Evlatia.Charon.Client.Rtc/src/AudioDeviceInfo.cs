namespace Evlatia.Charon.Client.Rtc;

/// <summary>
/// Represents an available audio device (microphone or speaker) on the system.
/// </summary>
public sealed record AudioDeviceInfo(int Index, string Name);
