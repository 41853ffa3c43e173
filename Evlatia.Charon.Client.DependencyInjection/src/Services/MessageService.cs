/*
 * Exposes the client's message operations and relays its message notifications as this service's
 * own events. InitializeAsync, called by the connection service, stores the client, attaches the
 * forwarding handlers and loads the unread-channel list. Reset detaches the handlers and clears
 * the list. Each public operation first checks that a client is stored, so a call between Reset
 * and the next InitializeAsync throws InvalidOperationException instead of reaching a dropped
 * client. The unread list is only ever replaced whole, either by the initial fetch or by the
 * client's UnreadChannelsChanged.
 */
using Evlatia.Charon.Client.DependencyInjection.Contracts.Services;
using Evlatia.Charon.Client.Models;

namespace Evlatia.Charon.Client.DependencyInjection.Services;

internal sealed class MessageService : IMessageService, IEvlatiaService
{
    private ClientWsClient? _client;
    /// <summary>
    /// Starts empty and returns to empty on Reset, so UnreadChannels never yields null.
    /// </summary>
    private IReadOnlyList<UnreadChannelSummary> _unreadChannels = [];

    /// <inheritdoc/>
    public IReadOnlyList<UnreadChannelSummary> UnreadChannels => _unreadChannels;

    /// <inheritdoc/>
    public event Action<IReadOnlyList<UnreadChannelSummary>>? UnreadChannelsChanged;

    /// <inheritdoc/>
    public event Action<MessageNotification>? MessageReceived;

    /// <inheritdoc/>
    public event Action<Message>? MessageChanged;

    /// <inheritdoc/>
    public event Action<MessageDeletedNotification>? MessageDeleted;

    /// <inheritdoc/>
    public event Action<ReadStatusNotification>? ReadStatusChanged;

    /// <inheritdoc/>
    public event Action<TypingNotification>? UserTyping;

    /// <inheritdoc/>
    public event Action<MentionNotification>? MentionReceived;

    /// <inheritdoc/>
    public IAsyncEnumerable<Message> FetchMessagesAsync(
        ChannelId channelId, MessageId? before, int pageSize, CancellationToken cancellationToken = default)
    {
        // This method is not async, so the connected check runs when it is called, not when
        // enumeration starts. The returned sequence belongs to the client read here, even if Reset
        // later clears _client.
        EnsureConnected();
        return _client!.FetchMessagesAsync(channelId, before, pageSize, cancellationToken);
    }

    /// <inheritdoc/>
    public async Task<Message> SendAsync(
        ChannelId channelId, MessageContent content, MessageId? replyToId = null, CancellationToken cancellationToken = default)
    {
        EnsureConnected();
        // _client is read once before the await, so a Reset during the request leaves this call
        // running against the client it started with.
        return await _client!.SendMessageAsync(channelId, content, replyToId, cancellationToken);
    }

    /// <inheritdoc/>
    public async Task<Message> EditAsync(
        MessageId messageId, MessageContent content, CancellationToken cancellationToken = default)
    {
        EnsureConnected();
        return await _client!.EditMessageAsync(messageId, content, cancellationToken);
    }

    /// <inheritdoc/>
    public async Task DeleteAsync(MessageId messageId, CancellationToken cancellationToken = default)
    {
        EnsureConnected();
        await _client!.DeleteMessageAsync(messageId, cancellationToken);
    }

    /// <inheritdoc/>
    public async Task<Message> AddReactionAsync(
        MessageId messageId, string emoji, CancellationToken cancellationToken = default)
    {
        EnsureConnected();
        return await _client!.AddReactionAsync(messageId, emoji, cancellationToken);
    }

    /// <inheritdoc/>
    public async Task<Message> RemoveReactionAsync(
        MessageId messageId, string emoji, CancellationToken cancellationToken = default)
    {
        EnsureConnected();
        return await _client!.RemoveReactionAsync(messageId, emoji, cancellationToken);
    }

    /// <inheritdoc/>
    public async Task MarkAsReadAsync(
        MessageId messageId, ChannelId channelId, CancellationToken cancellationToken = default)
    {
        EnsureConnected();
        await _client!.MarkAsReadAsync(messageId, channelId, cancellationToken);
    }

    /// <inheritdoc/>
    public async Task NotifyTypingAsync(ChannelId channelId, CancellationToken cancellationToken = default)
    {
        EnsureConnected();
        await _client!.NotifyTypingAsync(channelId, cancellationToken);
    }

    /// <summary>
    /// Handlers are attached before the unread fetch, so an UnreadChannelsChanged raised during the
    /// fetch is relayed at once. The fetched list then overwrites whatever that change stored.
    /// </summary>
    async Task IEvlatiaService.InitializeAsync(ClientWsClient client, CancellationToken cancellationToken)
    {
        _client = client;
        _client.MessageReceived += OnMessageReceived;
        _client.MessageChanged += OnMessageChanged;
        _client.MessageDeleted += OnMessageDeleted;
        _client.ReadStatusChanged += OnReadStatusChanged;
        _client.UserTyping += OnUserTyping;
        _client.MentionReceived += OnMentionReceived;
        _client.UnreadChannelsChanged += OnUnreadChannelsChanged;

        // If this fetch throws, the handlers stay attached and _client stays set until the
        // connection service's reset runs.
        _unreadChannels = await client.GetUnreadChannelsAsync(cancellationToken);
        // Raised on every initialization, even when the list is unchanged, so subscribers reload
        // after each reconnect.
        UnreadChannelsChanged?.Invoke(_unreadChannels);
    }

    /// <summary>
    /// Handlers are detached before the client is dropped, so the old client's notifications no
    /// longer reach subscribers. No events are raised here.
    /// </summary>
    void IEvlatiaService.Reset()
    {
        if (_client is not null)
        {
            _client.MessageReceived -= OnMessageReceived;
            _client.MessageChanged -= OnMessageChanged;
            _client.MessageDeleted -= OnMessageDeleted;
            _client.ReadStatusChanged -= OnReadStatusChanged;
            _client.UserTyping -= OnUserTyping;
            _client.MentionReceived -= OnMentionReceived;
            _client.UnreadChannelsChanged -= OnUnreadChannelsChanged;
            _client = null;
        }
        // Subscribers are not told of this clearing and keep the last list they received until the
        // next initialization raises the fresh one.
        _unreadChannels = [];
    }

    private void EnsureConnected()
    {
        // Null from construction until the first InitializeAsync, and again from each Reset until
        // the next one.
        if (_client is null)
        {
            throw new InvalidOperationException("Cannot perform operations while disconnected.");
        }
    }

    /// <summary>
    /// Named methods rather than lambdas are used, so that Reset can remove the same delegates it
    /// added.
    /// </summary>
    private void OnMessageReceived(MessageNotification notification) => MessageReceived?.Invoke(notification);
    private void OnMessageChanged(Message message) => MessageChanged?.Invoke(message);
    private void OnMessageDeleted(MessageDeletedNotification notification) => MessageDeleted?.Invoke(notification);
    private void OnReadStatusChanged(ReadStatusNotification notification) => ReadStatusChanged?.Invoke(notification);
    private void OnUserTyping(TypingNotification notification) => UserTyping?.Invoke(notification);
    private void OnMentionReceived(MentionNotification notification) => MentionReceived?.Invoke(notification);

    private void OnUnreadChannelsChanged(IReadOnlyList<UnreadChannelSummary> unreadChannels)
    {
        // The client's list is stored by reference as received.
        _unreadChannels = unreadChannels;
        UnreadChannelsChanged?.Invoke(unreadChannels);
    }
}
