namespace Evlatia.Charon.Client.Models;

/// <summary>
/// Wraps the channel's id so that it is never mixed up with other ids.
/// </summary>
public sealed record ChannelId(Guid Id);

public enum ChannelType
{
    Text,
    Voice
}

/// <summary>
/// A text or voice channel; channels are listed by Position, lowest first.
/// </summary>
public sealed record Channel(ChannelId Id, string Name, ChannelType Type, int Position);

public sealed record ChannelSort(ChannelId ChannelId, int Position);

public sealed record ChannelDeletedNotification(ChannelId ChannelId);
