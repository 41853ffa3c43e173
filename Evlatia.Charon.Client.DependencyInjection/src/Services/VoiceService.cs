/*
 * Keeps a map of voice participants for each channel, keyed by channel id, and passes join, leave,
 * token refresh, kick, move and voice-state requests through to ClientWsClient. InitializeAsync
 * subscribes to four client notifications and loads the starting states. Each handler then patches
 * the map by swapping a channel's VoiceChannelState for a copy with a new member list, and
 * re-raises the notification. The request methods never touch the map themselves, so it changes
 * only when notifications arrive. Reset detaches from the client and empties the map, and
 * EnsureConnected makes public calls throw InvalidOperationException while no client is set.
 */
using Microsoft.Extensions.DependencyInjection;
using Evlatia.Charon.Client.DependencyInjection.Configuration;
using Evlatia.Charon.Client.DependencyInjection.Contracts.Services;
using Evlatia.Charon.Client.Models;
using Evlatia.Hermes.Client.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Evlatia.Charon.Client.DependencyInjection.Services;

internal sealed class VoiceService : IVoiceService, IEvlatiaService
{
    private ClientWsClient? _client;

    /// <inheritdoc/>
    public IReadOnlyDictionary<string, VoiceChannelState> VoiceChannelStates => _states;
    /// <summary>
    /// VoiceChannelStates hands out this dictionary itself, which the handlers change in place.
    /// InitializeAsync and Reset replace it with a new instance, so a reference obtained earlier
    /// keeps pointing at the old map.
    /// </summary>
    private Dictionary<string, VoiceChannelState> _states = [];

    /// <inheritdoc/>
    public event Action<VoiceParticipantJoinedNotification>? VoiceParticipantJoined;

    /// <inheritdoc/>
    public event Action<VoiceParticipantLeftNotification>? VoiceParticipantLeft;

    /// <inheritdoc/>
    public event Action<VoiceMovedNotification>? VoiceMoved;

    /// <inheritdoc/>
    public event Action<VoiceStateChangedNotification>? VoiceStateChanged;

    /// <inheritdoc/>
    public async Task<VoiceJoinResult> JoinVoiceChannelAsync(
        string channelId, bool isMuted, bool isDeafened,
        CancellationToken cancellationToken = default)
    {
        EnsureConnected();
        // The result is returned as received; the member list only changes when the matching join
        // notification comes in.
        return await _client!.JoinVoiceChannelAsync(
            new JoinVoiceChannelRequest(channelId, isMuted, isDeafened), cancellationToken);
    }

    /// <inheritdoc/>
    public async Task LeaveVoiceChannelAsync(
        string channelId, CancellationToken cancellationToken = default)
    {
        EnsureConnected();
        await _client!.LeaveVoiceChannelAsync(channelId, cancellationToken);
    }

    /// <inheritdoc/>
    public async Task<VoiceJoinResult> RefreshVoiceTokenAsync(
        string channelId, CancellationToken cancellationToken = default)
    {
        EnsureConnected();
        return await _client!.RefreshVoiceTokenAsync(channelId, cancellationToken);
    }

    /// <inheritdoc/>
    public async Task KickParticipantAsync(
        string userSub, string channelId,
        CancellationToken cancellationToken = default)
    {
        EnsureConnected();
        await _client!.KickParticipantAsync(
            new KickParticipantRequest(userSub, channelId), cancellationToken);
    }

    /// <inheritdoc/>
    public async Task MoveParticipantAsync(
        string userSub, string fromChannelId, string toChannelId,
        CancellationToken cancellationToken = default)
    {
        EnsureConnected();
        await _client!.MoveParticipantAsync(new MoveParticipantRequest(
            userSub, fromChannelId, toChannelId), cancellationToken);
    }

    /// <inheritdoc/>
    public async Task UpdateVoiceStateAsync(
        bool isMuted, bool isDeafened,
        bool isScreenSharing = false,
        CancellationToken cancellationToken = default)
    {
        EnsureConnected();
        await _client!.UpdateVoiceStateAsync(new UpdateVoiceStateRequest(
            isMuted, isDeafened, isScreenSharing), cancellationToken);
    }

    async Task IEvlatiaService.InitializeAsync(ClientWsClient client, CancellationToken cancellationToken)
    {
        _client = client;
        // The handlers are attached before the initial states are fetched.
        _client.VoiceParticipantJoined += OnVoiceParticipantJoined;
        _client.VoiceParticipantLeft += OnVoiceParticipantLeft;
        _client.VoiceMoved += OnVoiceMoved;
        _client.VoiceStateChanged += OnVoiceStateChanged;

        var states = await client.GetVoiceChannelStatesAsync(cancellationToken);
        // ToDictionary throws ArgumentException if two states share a ChannelId. In that case the
        // subscriptions above stay attached.
        _states = states.ToDictionary(s => s.ChannelId, s => s);
    }

    void IEvlatiaService.Reset()
    {
        if (_client is not null)
        {
            _client.VoiceParticipantJoined -= OnVoiceParticipantJoined;
            _client.VoiceParticipantLeft -= OnVoiceParticipantLeft;
            _client.VoiceMoved -= OnVoiceMoved;
            _client.VoiceStateChanged -= OnVoiceStateChanged;
            _client = null;
        }
        _states = [];
    }

    private void OnVoiceParticipantJoined(
        VoiceParticipantJoinedNotification notification)
    {
        // For a known channel, the member list is copied and the new session is appended, using
        // the local UTC time at which the notification arrived. Session ids are not checked, so a
        // repeated join for the same session adds a second entry.
        if (_states.TryGetValue(notification.ChannelId, out var existing))
        {
            var members = new List<VoiceChannelMember>(existing.Members)
            {
                new VoiceChannelMember(
                    notification.UserSub, notification.SessionId,
                    DateTime.UtcNow, notification.IsMuted,
                    notification.IsDeafened, notification.IsScreenSharing),
            };
            // The with-expression produces a new record, so anyone holding the earlier
            // VoiceChannelState sees no change.
            _states[notification.ChannelId] = existing with { Members = members };
        }
        else
        {
            // For an unknown channel, a state is created holding just this one member.
            _states[notification.ChannelId] = new VoiceChannelState(
                notification.ChannelId,
                [
                    new VoiceChannelMember(
                        notification.UserSub, notification.SessionId,
                        DateTime.UtcNow, notification.IsMuted,
                        notification.IsDeafened, notification.IsScreenSharing),
                ]);
        }
        // The event is raised after the map is updated, so handlers that read VoiceChannelStates
        // already see the new member.
        VoiceParticipantJoined?.Invoke(notification);
    }

    private void OnVoiceParticipantLeft(
        VoiceParticipantLeftNotification notification)
    {
        // If the channel is unknown, the map stays as it is, but the event is still raised.
        if (_states.TryGetValue(notification.ChannelId, out var existing))
        {
            // Members are matched by SessionId, not UserSub, so only that session is removed. For
            // example, sessions [s1, s2] become [s2] when s1 leaves.
            var updated = existing.Members
                .Where(m => m.SessionId != notification.SessionId)
                .ToList();
            // When the last session leaves, the channel is removed entirely instead of being kept
            // with an empty list.
            if (updated.Count == 0)
            {
                _states.Remove(notification.ChannelId);
            }
            else
            {
                _states[notification.ChannelId] = existing with { Members = updated };
            }
        }
        VoiceParticipantLeft?.Invoke(notification);
    }

    private void OnVoiceMoved(VoiceMovedNotification notification)
    {
        // Moves are only forwarded; the map is not changed here.
        VoiceMoved?.Invoke(notification);
    }

    private void OnVoiceStateChanged(
        VoiceStateChangedNotification notification)
    {
        if (_states.TryGetValue(notification.ChannelId, out var existing))
        {
            // Only the member whose SessionId matches gets its muted, deafened and screen-sharing
            // flags replaced. If no session matches, the members keep their contents but are still
            // placed in a new list and state.
            var members = existing.Members
                .Select(m => m.SessionId == notification.SessionId
                    ? m with
                    {
                        IsMuted = notification.IsMuted,
                        IsDeafened = notification.IsDeafened,
                        IsScreenSharing = notification.IsScreenSharing,
                    }
                    : m)
                .ToList();
            _states[notification.ChannelId] = existing with { Members = members };
        }
        VoiceStateChanged?.Invoke(notification);
    }

    /// <summary>
    /// Same guard as in UserService: it throws while no client is set.
    /// </summary>
    private void EnsureConnected()
    {
        if (_client is null)
        {
            throw new InvalidOperationException("Cannot perform operations while disconnected.");
        }
    }
}
