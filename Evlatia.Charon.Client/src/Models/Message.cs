namespace Evlatia.Charon.Client.Models;

public sealed record MessageId(Guid Id);

/// <summary>
/// The text of a message and, when a file was attached, the attachment's stable URL.
/// </summary>
public sealed record MessageContent(string Text, string? AttachmentUrl = null);

/// <summary>
/// One emoji and the subs of the users who reacted with it.
/// </summary>
public sealed record Reaction(string Emoji, IReadOnlyList<string> UserSubs);

public sealed record Message(
    MessageId Id,
    ChannelId ChannelId,
    UserSub AuthorSub,
    MessageContent Content,
    DateTime CreatedAtUtc,
    DateTime? EditedAtUtc,
    MessageId? ReplyToId,
    IReadOnlyList<Reaction> Reactions);

public sealed record MessageNotification(Message Message);

public sealed record MessageDeletedNotification(MessageId MessageId, ChannelId ChannelId);

public sealed record ReadStatusNotification(ChannelId ChannelId, MessageId MessageId);

public sealed record TypingNotification(ChannelId ChannelId, UserSub UserSub);

public sealed record MentionNotification(MessageId MessageId, ChannelId ChannelId, UserSub AuthorSub, string ContentPreview);

public sealed record UnreadChannelSummary(ChannelId ChannelId, int UnreadCount);

public sealed record FetchMessagesRequest(ChannelId ChannelId, MessageId? Before, int PageSize);

public sealed record SendMessageRequest(ChannelId ChannelId, MessageContent Content, MessageId? ReplyToId);

public sealed record EditMessageRequest(MessageId MessageId, MessageContent Content);

public sealed record ReactionRequest(MessageId MessageId, string Emoji);

public sealed record MarkAsReadRequest(MessageId MessageId, ChannelId ChannelId);
