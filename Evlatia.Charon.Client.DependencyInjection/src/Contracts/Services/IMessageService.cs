/*
 * Declares the messaging contract: a list of unread channel summaries with its change event,
 * events for incoming, changed, deleted, read-status, typing and mention notifications, and
 * asynchronous message operations keyed by channel and message ids.
 */
using Evlatia.Charon.Client.Models;

namespace Evlatia.Charon.Client.DependencyInjection.Contracts.Services;

public interface IMessageService
{
    IReadOnlyList<UnreadChannelSummary> UnreadChannels { get; }

    event Action<IReadOnlyList<UnreadChannelSummary>> UnreadChannelsChanged;
    event Action<MessageNotification> MessageReceived;
    event Action<Message> MessageChanged;
    event Action<MessageDeletedNotification> MessageDeleted;
    event Action<ReadStatusNotification> ReadStatusChanged;
    event Action<TypingNotification> UserTyping;
    event Action<MentionNotification> MentionReceived;

    /// <summary>
    /// Returns an async sequence rather than a list, so messages arrive as the caller iterates;
    /// before is optional and pageSize is the page size.
    /// </summary>
    IAsyncEnumerable<Message> FetchMessagesAsync(ChannelId channelId, MessageId? before, int pageSize, CancellationToken cancellationToken = default);
    /// <summary>
    /// replyToId is optional and defaults to null; like EditAsync and both reaction methods, this
    /// returns a Message.
    /// </summary>
    Task<Message> SendAsync(ChannelId channelId, MessageContent content, MessageId? replyToId = null, CancellationToken cancellationToken = default);
    Task<Message> EditAsync(MessageId messageId, MessageContent content, CancellationToken cancellationToken = default);
    Task DeleteAsync(MessageId messageId, CancellationToken cancellationToken = default);
    Task<Message> AddReactionAsync(MessageId messageId, string emoji, CancellationToken cancellationToken = default);
    Task<Message> RemoveReactionAsync(MessageId messageId, string emoji, CancellationToken cancellationToken = default);
    Task MarkAsReadAsync(MessageId messageId, ChannelId channelId, CancellationToken cancellationToken = default);
    Task NotifyTypingAsync(ChannelId channelId, CancellationToken cancellationToken = default);
}
