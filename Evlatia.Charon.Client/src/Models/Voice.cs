/*
 * Voice records used by ClientWsClient: snapshots of who is in each voice channel, the
 * notifications that change those snapshots, and the requests to join, kick, move and set mute
 * state. Channel ids and user subs are plain strings here rather than ChannelId and UserSub
 * records, so they serialize as bare JSON strings.
 */
namespace Evlatia.Charon.Client.Models;

public sealed record VoiceChannelMember(
    string UserSub,
    string SessionId,
    DateTime JoinedAtUtc,
    bool IsMuted,
    bool IsDeafened,
    bool IsScreenSharing);

public sealed record VoiceChannelState(string ChannelId, IReadOnlyList<VoiceChannelMember> Members);

public sealed record VoiceParticipantJoinedNotification(
    string ChannelId,
    string UserSub,
    string SessionId,
    bool IsMuted,
    bool IsDeafened,
    bool IsScreenSharing);

public sealed record VoiceParticipantLeftNotification(string ChannelId, string UserSub, string SessionId);

public sealed record VoiceMovedNotification(string UserSub, string SessionId, string FromChannelId, string ToChannelId);

public sealed record VoiceStateChangedNotification(
    string ChannelId,
    string UserSub,
    string SessionId,
    bool IsMuted,
    bool IsDeafened,
    bool IsScreenSharing);

/// <summary>
/// What the media server needs to let this session in: its url and a token for the room.
/// </summary>
public sealed record VoiceJoinResult(string ChannelId, string SessionId, string Url, string Token);

/// <summary>
/// Carries mute and deafen but, unlike UpdateVoiceStateRequest, no screen-sharing flag.
/// </summary>
public sealed record JoinVoiceChannelRequest(string ChannelId, bool IsMuted, bool IsDeafened);

public sealed record KickParticipantRequest(string UserSub, string ChannelId);

public sealed record MoveParticipantRequest(string UserSub, string FromChannelId, string ToChannelId);

public sealed record UpdateVoiceStateRequest(bool IsMuted, bool IsDeafened, bool IsScreenSharing);
