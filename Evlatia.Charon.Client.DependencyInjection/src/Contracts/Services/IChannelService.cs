/*
 * Declares the channel contract: a readable channel list with its change event, voice participant
 * events, and asynchronous operations that create, delete, modify and reorder channels and manage
 * voice membership. Callers can read Channels for the current list and subscribe to
 * ChannelsChanged, which passes the new list. Every operation accepts an optional cancellation
 * token.
 */
using Evlatia.Charon.Client.DependencyInjection.Models;
using Evlatia.Charon.Client.Models;

namespace Evlatia.Charon.Client.DependencyInjection.Contracts.Services;

public interface IChannelService
{
    IReadOnlyList<ChannelView> Channels { get; }

    event Action<IReadOnlyList<ChannelView>> ChannelsChanged;
    event Action<VoiceParticipantJoinedNotification> VoiceParticipantJoined;
    event Action<VoiceParticipantLeftNotification> VoiceParticipantLeft;
    event Action<VoiceMovedNotification> VoiceMoved;
    /// <summary>
    /// Passes two strings and a flag; the delegate type gives them no names, so their meaning is
    /// set by whatever raises the event.
    /// </summary>
    event Action<string, string, bool> VoiceParticipantSpeakingChanged;

    Task CreateAsync(Channel channel, CancellationToken cancellationToken = default);
    Task DeleteAsync(Channel channel, CancellationToken cancellationToken = default);
    Task ModifyAsync(Channel channel, CancellationToken cancellationToken = default);
    Task ReorderAsync(IReadOnlyList<ChannelSort> sorts, CancellationToken cancellationToken = default);
    Task<VoiceJoinResult> JoinVoiceChannelAsync(string channelId, bool isMuted, bool isDeafened, CancellationToken cancellationToken = default);
    Task LeaveVoiceChannelAsync(string channelId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns the same result type as JoinVoiceChannelAsync, but takes only the channel id and no
    /// mute or deafen flags.
    /// </summary>
    Task<VoiceJoinResult> RefreshVoiceTokenAsync(string channelId, CancellationToken cancellationToken = default);
    Task KickParticipantAsync(string userSub, string channelId, CancellationToken cancellationToken = default);
    Task MoveParticipantAsync(string userSub, string fromChannelId, string toChannelId, CancellationToken cancellationToken = default);
    Task UpdateVoiceStateAsync(bool isMuted, bool isDeafened, bool isScreenSharing = false, CancellationToken cancellationToken = default);
}
