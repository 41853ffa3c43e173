/*
 * Exposes the Charon server over one Hermes socket: the constructor turns each named notification
 * into a typed C# event, and each public call sends its request through the base InvokeAsync and
 * returns the reply's result. A call's wire name comes from MethodName, which gets the calling
 * method through CallerMemberName and reads its [HermesMethod] attribute, so the attribute is the
 * only place a name is written. List calls go through StreamAsync, which awaits one array reply
 * and yields its items. Every call throws InvalidOperationException unless the base client is
 * Connected, so ConnectAsync has to run first. Notifications are raised from the base client's
 * receive loop.
 */
using Evlatia.Charon.Client.Models;
using Evlatia.Charon.Client.Serialization;
using Evlatia.Hermes.Client;
using Evlatia.Hermes.Client.Services;
using Evlatia.Hermes.Core.Attributes;

namespace Evlatia.Charon.Client;

/// <summary>
/// The Charon server's calls and notifications over one Hermes socket. Each call names its Hermes
/// method once, in its attribute; each event is raised by the notification of the same area.
/// </summary>
public sealed class ClientWsClient : HermesClient
{
    /// <summary>
    /// Each event below is raised synchronously by the base client's Dispatch on its receive loop.
    /// A slow subscriber holds up the reading of later frames, replies included. An exception
    /// thrown by a subscriber is caught and dropped there, and any later subscribers of that event
    /// are skipped for that notification.
    /// </summary>
    public event Action<IReadOnlyList<Channel>>? ChannelsChanged;
    public event Action<ChannelDeletedNotification>? ChannelDeleted;
    public event Action<User>? CurrentUserChanged;
    public event Action<IReadOnlyList<User>>? UsersChanged;
    public event Action<IReadOnlyList<string>>? PresenceChanged;
    public event Action<VoiceParticipantJoinedNotification>? VoiceParticipantJoined;
    public event Action<VoiceParticipantLeftNotification>? VoiceParticipantLeft;
    public event Action<VoiceMovedNotification>? VoiceMoved;
    public event Action<VoiceStateChangedNotification>? VoiceStateChanged;
    public event Action<MessageNotification>? MessageReceived;
    public event Action<Message>? MessageChanged;
    public event Action<MessageDeletedNotification>? MessageDeleted;
    public event Action<ReadStatusNotification>? ReadStatusChanged;
    public event Action<TypingNotification>? UserTyping;
    public event Action<MentionNotification>? MentionReceived;
    public event Action<IReadOnlyList<UnreadChannelSummary>>? UnreadChannelsChanged;
    public event Action<IReadOnlyList<Role>>? RolesChanged;

    /// <summary>
    /// Passing serializer.Options to the base gives requests, replies and notifications one set of
    /// JSON rules. The handlers are registered here, before any connection exists. Registering a
    /// name a second time through On would add a second handler rather than replace the first.
    /// </summary>
    public ClientWsClient(HermesClientOptions options, HermesJsonSerializer serializer)
        : base(options, serializer.Options)
    {
        // Missing or JSON-null params reach the event as null, because Deserialize returns null
        // for these record and list types. Params that fail to deserialize throw inside Dispatch,
        // which drops them, so the event is not raised. A frame whose method matches none of these
        // names is ignored.
        On<IReadOnlyList<Channel>>("channels.changed", v => ChannelsChanged?.Invoke(v));
        On<ChannelDeletedNotification>("channels.deleted", v => ChannelDeleted?.Invoke(v));
        On<User>("users.me.changed", v => CurrentUserChanged?.Invoke(v));
        On<IReadOnlyList<User>>("users.changed", v => UsersChanged?.Invoke(v));
        On<IReadOnlyList<string>>("presence.changed", v => PresenceChanged?.Invoke(v));
        On<VoiceParticipantJoinedNotification>("voice.participant.joined", v => VoiceParticipantJoined?.Invoke(v));
        On<VoiceParticipantLeftNotification>("voice.participant.left", v => VoiceParticipantLeft?.Invoke(v));
        On<VoiceMovedNotification>("voice.moved", v => VoiceMoved?.Invoke(v));
        On<VoiceStateChangedNotification>("voice.state.changed", v => VoiceStateChanged?.Invoke(v));
        On<MessageNotification>("messages.received", v => MessageReceived?.Invoke(v));
        On<Message>("messages.changed", v => MessageChanged?.Invoke(v));
        On<MessageDeletedNotification>("messages.deleted", v => MessageDeleted?.Invoke(v));
        // messages.read, messages.typing and messages.unread are also call names below. Dispatch
        // treats a frame with an integer id as a reply, so a notification and a call can share a
        // name.
        On<ReadStatusNotification>("messages.read", v => ReadStatusChanged?.Invoke(v));
        On<TypingNotification>("messages.typing", v => UserTyping?.Invoke(v));
        On<MentionNotification>("messages.mention", v => MentionReceived?.Invoke(v));
        On<IReadOnlyList<UnreadChannelSummary>>("messages.unread", v => UnreadChannelsChanged?.Invoke(v));
        On<IReadOnlyList<Role>>("roles.changed", v => RolesChanged?.Invoke(v));
    }

    /// <summary>
    /// The token is kept for the next reconnect too.
    /// </summary>
    [HermesMethod("auth.refresh")]
    public Task RefreshTokenAsync(string token, CancellationToken cancellationToken = default)
    {
        // The token is stored before the call is sent. Even if the call then throws because the
        // socket is down, or times out, the next open in OpenAsync sends the new token. The
        // options object is the one given to the constructor, so its owner sees the change.
        Options.AccessToken = token;
        // MethodName() receives "RefreshTokenAsync" through CallerMemberName and resolves it to
        // "auth.refresh" from the attribute. The result is cached per runtime type and member
        // name. Renaming the C# method is safe as long as its attribute stays on it.
        return InvokeAsync(MethodName(), token, cancellationToken);
    }

    // ── channels ──────────────────────────────────────────────────────────────

    [HermesMethod("channels.list")]
    public IAsyncEnumerable<Channel> GetChannelsAsync(CancellationToken cancellationToken = default) =>
        StreamAsync<Channel>(MethodName(), null, cancellationToken);

    /// <summary>
    /// The non-generic InvokeAsync waits for the reply and discards its result. An error reply
    /// still surfaces as a HermesException from the awaited task.
    /// </summary>
    [HermesMethod("channels.create")]
    public Task CreateChannelAsync(Channel channel, CancellationToken cancellationToken = default) =>
        InvokeAsync(MethodName(), channel, cancellationToken);

    [HermesMethod("channels.delete")]
    public Task DeleteChannelAsync(Channel channel, CancellationToken cancellationToken = default) =>
        InvokeAsync(MethodName(), channel, cancellationToken);

    [HermesMethod("channels.modify")]
    public Task ModifyChannelAsync(Channel channel, CancellationToken cancellationToken = default) =>
        InvokeAsync(MethodName(), channel, cancellationToken);

    /// <summary>
    /// With camelCase web defaults, a sort serializes as
    /// {"channelId":{"id":"&lt;guid&gt;"},"position":2}. ChannelId is a record with one Id
    /// property, so it becomes a nested object rather than a bare GUID.
    /// </summary>
    [HermesMethod("channels.sort")]
    public Task ModifyChannelSortingAsync(IReadOnlyList<ChannelSort> sorts, CancellationToken cancellationToken = default) =>
        InvokeAsync(MethodName(), sorts, cancellationToken);

    // ── users ─────────────────────────────────────────────────────────────────

    [HermesMethod("users.list")]
    public IAsyncEnumerable<User> GetUsersAsync(CancellationToken cancellationToken = default) =>
        StreamAsync<User>(MethodName(), null, cancellationToken);

    [HermesMethod("users.me")]
    public Task<User> GetCurrentUserAsync(CancellationToken cancellationToken = default) =>
        InvokeAsync<User>(MethodName(), null, cancellationToken);

    [HermesMethod("users.online")]
    public Task<IReadOnlyList<string>> GetOnlineUsersAsync(CancellationToken cancellationToken = default) =>
        InvokeAsync<IReadOnlyList<string>>(MethodName(), null, cancellationToken);

    [HermesMethod("users.modify")]
    public Task<User> ModifyUserAsync(User user, CancellationToken cancellationToken = default) =>
        InvokeAsync<User>(MethodName(), user, cancellationToken);

    /// <summary>
    /// Changing the avatar takes two calls. The response describes an HTTP upload (UploadUrl,
    /// Method, RequiredHeaders) that this class never performs. ConfirmAvatarAsync then sends only
    /// a blob id string and returns the user read from the reply.
    /// </summary>
    [HermesMethod("users.avatar.prepare")]
    public Task<PrepareUploadResponse> PrepareAvatarUploadAsync(PrepareUploadRequest request, CancellationToken cancellationToken = default) =>
        InvokeAsync<PrepareUploadResponse>(MethodName(), request, cancellationToken);

    [HermesMethod("users.avatar.confirm")]
    public Task<User> ConfirmAvatarAsync(string blobId, CancellationToken cancellationToken = default) =>
        InvokeAsync<User>(MethodName(), blobId, cancellationToken);

    [HermesMethod("users.avatar.remove")]
    public Task<User> RemoveAvatarAsync(CancellationToken cancellationToken = default) =>
        InvokeAsync<User>(MethodName(), null, cancellationToken);

    /// <summary>
    /// A reply without a result, or with JSON null, yields null here, because Dispatch substitutes
    /// a JSON null element for a missing result.
    /// </summary>
    [HermesMethod("users.config.get")]
    public Task<string?> GetClientConfigAsync(CancellationToken cancellationToken = default) =>
        InvokeAsync<string?>(MethodName(), null, cancellationToken);

    /// <summary>
    /// The config is a string property of the request, so the text {"a":1} travels escaped, as
    /// {"json":"{\"a\":1}"}, not as a nested object.
    /// </summary>
    [HermesMethod("users.config.set")]
    public Task SetClientConfigAsync(SetClientConfigRequest request, CancellationToken cancellationToken = default) =>
        InvokeAsync(MethodName(), request, cancellationToken);

    // ── voice ─────────────────────────────────────────────────────────────────

    [HermesMethod("voice.states")]
    public Task<IReadOnlyList<VoiceChannelState>> GetVoiceChannelStatesAsync(CancellationToken cancellationToken = default) =>
        InvokeAsync<IReadOnlyList<VoiceChannelState>>(MethodName(), null, cancellationToken);

    /// <summary>
    /// The voice calls take plain string ids and subs, unlike the message and role calls, which
    /// wrap them in records.
    /// </summary>
    [HermesMethod("voice.join")]
    public Task<VoiceJoinResult> JoinVoiceChannelAsync(JoinVoiceChannelRequest request, CancellationToken cancellationToken = default) =>
        InvokeAsync<VoiceJoinResult>(MethodName(), request, cancellationToken);

    [HermesMethod("voice.leave")]
    public Task LeaveVoiceChannelAsync(string channelId, CancellationToken cancellationToken = default) =>
        InvokeAsync(MethodName(), channelId, cancellationToken);

    [HermesMethod("voice.refresh")]
    public Task<VoiceJoinResult> RefreshVoiceTokenAsync(string channelId, CancellationToken cancellationToken = default) =>
        InvokeAsync<VoiceJoinResult>(MethodName(), channelId, cancellationToken);

    [HermesMethod("voice.kick")]
    public Task KickParticipantAsync(KickParticipantRequest request, CancellationToken cancellationToken = default) =>
        InvokeAsync(MethodName(), request, cancellationToken);

    [HermesMethod("voice.move")]
    public Task MoveParticipantAsync(MoveParticipantRequest request, CancellationToken cancellationToken = default) =>
        InvokeAsync(MethodName(), request, cancellationToken);

    [HermesMethod("voice.state")]
    public Task UpdateVoiceStateAsync(UpdateVoiceStateRequest request, CancellationToken cancellationToken = default) =>
        InvokeAsync(MethodName(), request, cancellationToken);

    // ── messages ──────────────────────────────────────────────────────────────

    /// <summary>
    /// The page comes oldest first: the pageSize messages just before <paramref name="before"/>, or
    /// the newest ones when it is null.
    /// </summary>
    [HermesMethod("messages.fetch")]
    public IAsyncEnumerable<Message> FetchMessagesAsync(ChannelId channelId, MessageId? before, int pageSize, CancellationToken cancellationToken = default) =>
        StreamAsync<Message>(MethodName(), new FetchMessagesRequest(channelId, before, pageSize), cancellationToken);

    /// <summary>
    /// The web defaults don't skip nulls, so a missing replyToId is still written, as
    /// "replyToId":null.
    /// </summary>
    [HermesMethod("messages.send")]
    public Task<Message> SendMessageAsync(ChannelId channelId, MessageContent content, MessageId? replyToId = null, CancellationToken cancellationToken = default) =>
        InvokeAsync<Message>(MethodName(), new SendMessageRequest(channelId, content, replyToId), cancellationToken);

    [HermesMethod("messages.edit")]
    public Task<Message> EditMessageAsync(MessageId messageId, MessageContent content, CancellationToken cancellationToken = default) =>
        InvokeAsync<Message>(MethodName(), new EditMessageRequest(messageId, content), cancellationToken);

    [HermesMethod("messages.delete")]
    public Task DeleteMessageAsync(MessageId messageId, CancellationToken cancellationToken = default) =>
        InvokeAsync(MethodName(), messageId, cancellationToken);

    /// <summary>
    /// Adding and removing a reaction send the same ReactionRequest shape; only the method name
    /// differs. The reply is read as a whole Message.
    /// </summary>
    [HermesMethod("messages.react.add")]
    public Task<Message> AddReactionAsync(MessageId messageId, string emoji, CancellationToken cancellationToken = default) =>
        InvokeAsync<Message>(MethodName(), new ReactionRequest(messageId, emoji), cancellationToken);

    [HermesMethod("messages.react.remove")]
    public Task<Message> RemoveReactionAsync(MessageId messageId, string emoji, CancellationToken cancellationToken = default) =>
        InvokeAsync<Message>(MethodName(), new ReactionRequest(messageId, emoji), cancellationToken);

    [HermesMethod("messages.read")]
    public Task MarkAsReadAsync(MessageId messageId, ChannelId channelId, CancellationToken cancellationToken = default) =>
        InvokeAsync(MethodName(), new MarkAsReadRequest(messageId, channelId), cancellationToken);

    [HermesMethod("messages.typing")]
    public Task NotifyTypingAsync(ChannelId channelId, CancellationToken cancellationToken = default) =>
        InvokeAsync(MethodName(), channelId, cancellationToken);

    [HermesMethod("messages.unread")]
    public Task<IReadOnlyList<UnreadChannelSummary>> GetUnreadChannelsAsync(CancellationToken cancellationToken = default) =>
        InvokeAsync<IReadOnlyList<UnreadChannelSummary>>(MethodName(), null, cancellationToken);

    // ── roles ─────────────────────────────────────────────────────────────────

    [HermesMethod("roles.list")]
    public IAsyncEnumerable<Role> GetRolesAsync(CancellationToken cancellationToken = default) =>
        StreamAsync<Role>(MethodName(), null, cancellationToken);

    [HermesMethod("roles.create")]
    public Task<Role> CreateRoleAsync(CustomRole role, CancellationToken cancellationToken = default) =>
        InvokeAsync<Role>(MethodName(), role, cancellationToken);

    [HermesMethod("roles.update")]
    public Task<Role> UpdateRoleAsync(Role role, CancellationToken cancellationToken = default) =>
        InvokeAsync<Role>(MethodName(), role, cancellationToken);

    [HermesMethod("roles.delete")]
    public Task DeleteRoleAsync(RoleId roleId, CancellationToken cancellationToken = default) =>
        InvokeAsync(MethodName(), roleId, cancellationToken);

    [HermesMethod("roles.sort")]
    public Task ReorderRolesAsync(IReadOnlyList<RoleSort> sorts, CancellationToken cancellationToken = default) =>
        InvokeAsync(MethodName(), sorts, cancellationToken);

    /// <summary>
    /// The server answers a list call with one JSON array; its items are yielded in order.
    /// </summary>
    private async IAsyncEnumerable<T> StreamAsync<T>(string method, object? parameters,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // The call is sent only when enumeration starts, not when the public method is called. No
        // item is yielded until the whole array has arrived. The token here is the one passed in
        // or, through EnumeratorCancellation, the one given to WithCancellation; when both are set
        // they are combined.
        foreach (var item in await InvokeAsync<IReadOnlyList<T>>(method, parameters, cancellationToken))
            yield return item;
    }
}
