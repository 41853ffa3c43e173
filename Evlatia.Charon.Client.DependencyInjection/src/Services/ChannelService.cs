/*
 * Merges channel data, voice channel states, user records and RTC speaking flags into one list of
 * channel views, and republishes it whenever any source changes. InitializeAsync subscribes to
 * every source and publishes a first list; Reset unsubscribes and clears all local state. Each
 * source event rebuilds the whole list from the sources' current snapshots and then raises
 * ChannelsChanged. Joining a voice channel shows the local user at once as a pending placeholder.
 * The placeholder is cleared when RTC reports that user as joined, when the same channel is left,
 * or on Reset.
 */
using Evlatia.Charon.Client.Authentication;
using Evlatia.Charon.Client.DependencyInjection.Contracts.Services;
using Evlatia.Charon.Client.DependencyInjection.Models;
using Evlatia.Charon.Client.Models;
using Evlatia.Charon.Client.Rtc;

namespace Evlatia.Charon.Client.DependencyInjection.Services;

/// <summary>
/// The state and subscriptions are only live between InitializeAsync and Reset; the IChannelService
/// mutations pass straight through to the data and voice services whether or not it is initialized.
/// </summary>
internal sealed class ChannelService : IChannelService, IRtcVoiceGateway, IEvlatiaService
{
    private ChannelDataService _channelData = null!;
    private VoiceService _voice = null!;
    private UserService _users = null!;
    /// <summary>
    /// Wrapped in Lazy so the RTC service is only created the first time RtcService is read, which
    /// is first in InitializeAsync or Reset.
    /// </summary>
    private Lazy<IRtcService> _rtcServiceFactory = null!;

    private IRtcService RtcService => _rtcServiceFactory.Value;

    public ChannelService(ChannelDataService channelData, VoiceService voice, UserService users, Lazy<IRtcService> rtcServiceFactory)
    {
        _channelData = channelData;
        _voice = voice;
        _users = users;
        _rtcServiceFactory = rtcServiceFactory;
    }

    // ── state ─────────────────────────────────────────────────────────────────

    private IReadOnlyList<ChannelView> _channels = [];
    /// <summary>
    /// Set together in JoinVoiceChannelAsync and cleared together; while both are set,
    /// BuildVoiceMembers can insert the placeholder into that channel.
    /// </summary>
    private string? _pendingChannelId;
    private VoiceParticipantView? _pendingParticipant;
    /// <summary>
    /// Keyed by RTC session id. A missing key counts as not speaking, and entries are dropped when
    /// RTC reports the participant left.
    /// </summary>
    private readonly Dictionary<string, bool> _speakingBySessionId = new();

    public IReadOnlyList<ChannelView> Channels => _channels;

    /// <summary>Fires when the set of channels (or any voice participants) changes.</summary>
    public event Action<IReadOnlyList<ChannelView>>? ChannelsChanged;

    /// <summary>Forwarded from the real VoiceService — fires on VoiceParticipantJoined gateway events.</summary>
    public event Action<VoiceParticipantJoinedNotification>? VoiceParticipantJoined;

    /// <summary>Forwarded from the real VoiceService — fires on VoiceParticipantLeft gateway events.</summary>
    public event Action<VoiceParticipantLeftNotification>? VoiceParticipantLeft;

    /// <summary>Forwarded from the real VoiceService — fires on VoiceMoved gateway events.</summary>
    public event Action<VoiceMovedNotification>? VoiceMoved;

    /// <summary>
    /// Arguments are the RTC current channel id, the participant's user sub and the new speaking
    /// flag.
    /// </summary>
    public event Action<string, string, bool>? VoiceParticipantSpeakingChanged;

    // ── IEvlatiaService ───────────────────────────────────────────────────────────

    Task IEvlatiaService.InitializeAsync(ClientWsClient client, CancellationToken cancellationToken)
    {
        // Each += adds another handler, so calling InitializeAsync twice without Reset in between
        // would run every rebuild twice per event.
        _channelData.ChannelsChanged += OnChannelDataChanged;
        _channelData.ChannelDeleted += OnChannelDeleted;
        _voice.VoiceParticipantJoined += OnVoiceParticipantJoined;
        _voice.VoiceParticipantLeft += OnVoiceParticipantLeft;
        _voice.VoiceMoved += OnVoiceMoved;
        _voice.VoiceStateChanged += OnVoiceStateChanged;
        _users.UsersChanged += OnUsersChanged;
        if (RtcService is { } rtc)
        {
            rtc.ParticipantJoined += OnRtcParticipantJoined;
            rtc.ParticipantLeft += OnRtcParticipantLeft;
            rtc.ParticipantStateChanged += OnRtcParticipantStateChanged;
        }

        // The first list is built and published here so subscribers get the current state without
        // waiting for a source event.
        Rebuild();
        ChannelsChanged?.Invoke(_channels);

        return Task.CompletedTask;
    }

    void IEvlatiaService.Reset()
    {
        // These must mirror the subscriptions in InitializeAsync exactly; removing a handler that
        // was never added does nothing.
        _channelData.ChannelsChanged -= OnChannelDataChanged;
        _channelData.ChannelDeleted -= OnChannelDeleted;
        _voice.VoiceParticipantJoined -= OnVoiceParticipantJoined;
        _voice.VoiceParticipantLeft -= OnVoiceParticipantLeft;
        _voice.VoiceMoved -= OnVoiceMoved;
        _voice.VoiceStateChanged -= OnVoiceStateChanged;
        _users.UsersChanged -= OnUsersChanged;
        if(RtcService is { } rtc)
        {
            rtc.ParticipantJoined -= OnRtcParticipantJoined;
            rtc.ParticipantLeft -= OnRtcParticipantLeft;
            rtc.ParticipantStateChanged -= OnRtcParticipantStateChanged;
        }

        // Clearing the pending fields keeps a stale placeholder from showing up after the next
        // InitializeAsync.
        _channels = [];
        _pendingChannelId = null;
        _pendingParticipant = null;
        _speakingBySessionId.Clear();
    }

    // ── event handlers ────────────────────────────────────────────────────────

    private void OnChannelDataChanged(IReadOnlyList<Channel> _) => RebuildAndNotify();
    private void OnChannelDeleted(ChannelDeletedNotification _) => RebuildAndNotify();
    private void OnVoiceParticipantJoined(VoiceParticipantJoinedNotification notification)
    {
        // The rebuild comes before forwarding so handlers of the forwarded event already see the
        // updated Channels.
        RebuildAndNotify();
        VoiceParticipantJoined?.Invoke(notification);
    }

    private void OnVoiceParticipantLeft(VoiceParticipantLeftNotification notification)
    {
        RebuildAndNotify();
        VoiceParticipantLeft?.Invoke(notification);
    }

    private void OnVoiceMoved(VoiceMovedNotification notification)
    {
        RebuildAndNotify();
        VoiceMoved?.Invoke(notification);
    }

    private void OnVoiceStateChanged(VoiceStateChangedNotification _) => RebuildAndNotify();
    private void OnUsersChanged(IReadOnlyList<User> _) => RebuildAndNotify();

    private void OnRtcParticipantJoined(RtcParticipant participant)
    {
        // Matches on user sub only. With no pending join the left side is null and nothing is
        // cleared. No rebuild happens here; the placeholder leaves the list at the next rebuild.
        if (_pendingParticipant?.UserSub == participant.UserSub)
        {
            _pendingChannelId = null;
            _pendingParticipant = null;
        }
    }

    private void OnRtcParticipantLeft(RtcParticipant participant)
    {
        // A later session reusing this id therefore starts out as not speaking.
        _speakingBySessionId.Remove(participant.SessionId);
    }

    private void OnRtcParticipantStateChanged(RtcParticipant participant)
    {
        // A missing entry reads as false, so a first report with IsSpeaking false is treated as no
        // change and ignored.
        bool wasSpeaking = _speakingBySessionId.GetValueOrDefault(participant.SessionId);
        if (participant.IsSpeaking == wasSpeaking)
            return;

        _speakingBySessionId[participant.SessionId] = participant.IsSpeaking;


        // The flag is stored and the list rebuilt in any case, but the speaking event is only
        // raised while RTC reports a current channel.
        if (RtcService?.CurrentChannelId is { } channelId)
        {
            VoiceParticipantSpeakingChanged?.Invoke(channelId, participant.UserSub, participant.IsSpeaking);
        }

        RebuildAndNotify();
    }

    private void RebuildAndNotify()
    {
        Rebuild();
        ChannelsChanged?.Invoke(_channels);
    }

    private void Rebuild()
    {
        var voiceStates = _voice.VoiceChannelStates;
        var userList = _users.Users;

        // Voice states are looked up by the channel id rendered with ToString, so their keys must
        // use that same string form.
        _channels = [.. _channelData.Channels.Select(c =>
            new ChannelView(c, BuildVoiceMembers(c.Id.Id.ToString(), voiceStates, userList)))];
    }

    private IReadOnlyList<VoiceParticipantView> BuildVoiceMembers(
        string channelId,
        IReadOnlyDictionary<string, VoiceChannelState> voiceStates,
        IReadOnlyList<User> userList)
    {
        // A channel with no voice state entry gets an empty member list, though the placeholder
        // can still be added below.
        var members = voiceStates.TryGetValue(channelId, out var vcs)
            ? vcs.Members.Select(m =>
            {
                // Linear scan per member. An unknown user falls back to the user sub as display
                // name and has no avatar.
                var user = userList.FirstOrDefault(u => u.Sub.Sub == m.UserSub);
                var isSpeaking = _speakingBySessionId.GetValueOrDefault(m.SessionId);
                return new VoiceParticipantView(
                    m.UserSub, m.SessionId, m.JoinedAtUtc,
                    user?.Name.Name ?? m.UserSub, user?.AvatarBlobId,
                    m.IsMuted, m.IsDeafened, m.IsScreenSharing, isSpeaking, false);
            }).ToList()
            : [];

        // The placeholder is added only to the pending channel, and only when the server list does
        // not already hold that user. For example, once a voice join event lists the user, the
        // real entry with its session id replaces the placeholder even before RTC clears the
        // pending fields.
        if (_pendingChannelId == channelId && _pendingParticipant is not null
            && !members.Any(m => m.UserSub == _pendingParticipant.UserSub))
        {
            members = [.. members, _pendingParticipant];
        }

        return members;
    }

    // ── IChannelService — delegate to sub-services ────────────────────────────

    public Task CreateAsync(Channel channel, CancellationToken cancellationToken = default) =>
        _channelData.CreateAsync(channel, cancellationToken);

    public Task DeleteAsync(Channel channel, CancellationToken cancellationToken = default) =>
        _channelData.DeleteAsync(channel, cancellationToken);

    public Task ModifyAsync(Channel channel, CancellationToken cancellationToken = default) =>
        _channelData.ModifyAsync(channel, cancellationToken);

    public Task ReorderAsync(IReadOnlyList<ChannelSort> sorts, CancellationToken cancellationToken = default) =>
        _channelData.ReorderAsync(sorts, cancellationToken);

    public async Task<VoiceJoinResult> JoinVoiceChannelAsync(string channelId, bool isMuted, bool isDeafened, CancellationToken cancellationToken = default)
    {
        // Without a current user no placeholder is shown, but the join request is still sent.
        var current = _users.CurrentUser;
        if (current is not null)
        {
            _pendingChannelId = channelId;
            // The placeholder has an empty session id and is not speaking, and IsPending marks it
            // for the views.
            _pendingParticipant = new VoiceParticipantView(current.Sub.Sub, string.Empty, DateTime.UtcNow, current.Name.Name, current.AvatarBlobId, isMuted, isDeafened, false, false, IsPending: true);
            RebuildAndNotify();
        }

        // The join result is returned unchanged; the pending fields are cleared by the RTC join, a
        // leave or Reset, not here.
        return await _voice.JoinVoiceChannelAsync(channelId, isMuted, isDeafened, cancellationToken);
    }

    public async Task LeaveVoiceChannelAsync(string channelId, CancellationToken cancellationToken = default)
    {
        // Only a pending join for this same channel is cancelled; a pending join elsewhere is
        // kept. The placeholder leaves Channels at once, with no server voice event needed.
        if (_pendingChannelId == channelId)
        {
            _pendingChannelId = null;
            _pendingParticipant = null;
            RebuildAndNotify();
        }

        await _voice.LeaveVoiceChannelAsync(channelId, cancellationToken);
    }

    public Task<VoiceJoinResult> RefreshVoiceTokenAsync(string channelId, CancellationToken cancellationToken = default) =>
        _voice.RefreshVoiceTokenAsync(channelId, cancellationToken);

    public Task KickParticipantAsync(string userSub, string channelId, CancellationToken cancellationToken = default) =>
        _voice.KickParticipantAsync(userSub, channelId, cancellationToken);

    public Task MoveParticipantAsync(string userSub, string fromChannelId, string toChannelId, CancellationToken cancellationToken = default) =>
        _voice.MoveParticipantAsync(userSub, fromChannelId, toChannelId, cancellationToken);

    public Task UpdateVoiceStateAsync(bool isMuted, bool isDeafened, bool isScreenSharing = false, CancellationToken cancellationToken = default) =>
        _voice.UpdateVoiceStateAsync(isMuted, isDeafened, isScreenSharing, cancellationToken);

    /// <summary>
    /// Searches the last built snapshot rather than the live voice states, so it can include the
    /// pending placeholder. It returns null when the channel or session is not found.
    /// </summary>
    public string? ResolveUserSub(string channelId, string sessionId) =>
        _channels
            .Where(c => c.Channel.Id.Id.ToString() == channelId)
            .SelectMany(c => c.VoiceMembers)
            .FirstOrDefault(m => m.SessionId == sessionId)?.UserSub;
}
