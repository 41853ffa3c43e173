namespace Evlatia.Charon.Client.Rtc;

/// <summary>
/// Represents a participant in the LiveKit room with their current state.
/// </summary>
public sealed record RtcParticipant(
    string SessionId,
    string UserSub,
    bool IsSpeaking,
    bool IsMicMuted,
    bool IsDeafened,
    bool HasCamera,
    bool IsScreenSharing,
    float LocalVolume
);
