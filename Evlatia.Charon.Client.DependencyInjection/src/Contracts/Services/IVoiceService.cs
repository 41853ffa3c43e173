/*
 * Declares a voice contract: per-channel voice state in a read-only dictionary keyed by string,
 * participant and state events, and join, leave, token refresh, kick, move and voice-state
 * operations with the same signatures as those in IChannelService.
 */
using Evlatia.Charon.Client.Models;

namespace Evlatia.Charon.Client.DependencyInjection.Contracts.Services;

interface IVoiceService
{
    IReadOnlyDictionary<string, VoiceChannelState> VoiceChannelStates { get; }

    event Action<VoiceParticipantJoinedNotification> VoiceParticipantJoined;
    event Action<VoiceParticipantLeftNotification> VoiceParticipantLeft;
    event Action<VoiceMovedNotification> VoiceMoved;
    /// <summary>
    /// In place of the speaking event in IChannelService, this raises a
    /// VoiceStateChangedNotification.
    /// </summary>
    event Action<VoiceStateChangedNotification> VoiceStateChanged;

    Task<VoiceJoinResult> JoinVoiceChannelAsync(string channelId, bool isMuted, bool isDeafened, CancellationToken cancellationToken = default);
    Task LeaveVoiceChannelAsync(string channelId, CancellationToken cancellationToken = default);
    Task<VoiceJoinResult> RefreshVoiceTokenAsync(string channelId, CancellationToken cancellationToken = default);
    Task KickParticipantAsync(string userSub, string channelId, CancellationToken cancellationToken = default);
    Task MoveParticipantAsync(string userSub, string fromChannelId, string toChannelId, CancellationToken cancellationToken = default);
    Task UpdateVoiceStateAsync(bool isMuted, bool isDeafened, bool isScreenSharing = false, CancellationToken cancellationToken = default);
}
