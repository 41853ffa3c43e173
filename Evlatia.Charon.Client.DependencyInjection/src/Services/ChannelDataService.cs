/*
 * Binds to a connected client through InitializeAsync: it attaches to the client's channel events,
 * drains the channel stream into a list and announces that list. The mutation methods only forward
 * to the client and never edit the local list. The local list changes only on initialization,
 * reset, or the client's ChannelsChanged and ChannelDeleted events. Reset detaches the handlers
 * and returns the service to its empty, disconnected state, ready for another InitializeAsync.
 */
using Evlatia.Charon.Client.Models;

namespace Evlatia.Charon.Client.DependencyInjection.Services;

/// <summary>
/// Holds the channel list of the connected client, offers Create / Delete / Modify / Reorder
/// mutations and raises <c>ChannelsChanged</c> and <c>ChannelDeleted</c> when the list changes remotely.
/// </summary>
internal sealed class ChannelDataService : IEvlatiaService
{
    private ClientWsClient? _client;
    /// <summary>
    /// Starts as an empty array and is restored to one on Reset, so Channels is never null.
    /// </summary>
    private IReadOnlyList<Channel> _channels = Array.Empty<Channel>();

    public IReadOnlyList<Channel> Channels => _channels;

    public event Action<IReadOnlyList<Channel>>? ChannelsChanged;
    public event Action<ChannelDeletedNotification>? ChannelDeleted;

    /// <summary>
    /// Only checks that a client is bound. Any change to Channels arrives later through the
    /// client's events.
    /// </summary>
    public async Task CreateAsync(Channel channel, CancellationToken cancellationToken = default)
    {
        if (_client is null) throw new InvalidOperationException("Cannot perform operations while disconnected.");
        await _client.CreateChannelAsync(channel, cancellationToken);
    }

    public async Task DeleteAsync(Channel channel, CancellationToken cancellationToken = default)
    {
        if (_client is null) throw new InvalidOperationException("Cannot perform operations while disconnected.");
        await _client.DeleteChannelAsync(channel, cancellationToken);
    }

    public async Task ModifyAsync(Channel channel, CancellationToken cancellationToken = default)
    {
        if (_client is null) throw new InvalidOperationException("Cannot perform operations while disconnected.");
        await _client.ModifyChannelAsync(channel, cancellationToken);
    }

    public async Task ReorderAsync(IReadOnlyList<ChannelSort> sorts, CancellationToken cancellationToken = default)
    {
        if (_client is null) throw new InvalidOperationException("Cannot perform operations while disconnected.");
        await _client.ModifyChannelSortingAsync(sorts, cancellationToken);
    }

    async Task IEvlatiaService.InitializeAsync(ClientWsClient client, CancellationToken cancellationToken)
    {
        _client = client;

        _client.ChannelsChanged += OnChannelsChanged;
        _client.ChannelDeleted  += OnChannelDeleted;

        // The whole stream is read before the list is swapped in, so readers never see a partly
        // loaded list.
        _channels = await CollectStreamAsync(client.GetChannelsAsync(cancellationToken));

        // Subscribers receive the initial list through the same event that later reports remote
        // changes.
        ChannelsChanged?.Invoke(_channels);
    }

    void IEvlatiaService.Reset()
    {
        // Before any initialization there is nothing to detach, and Reset only clears the list.
        if (_client is not null)
        {
            _client.ChannelsChanged -= OnChannelsChanged;
            _client.ChannelDeleted  -= OnChannelDeleted;
            _client = null;
        }

        _channels = Array.Empty<Channel>();
    }

    private void OnChannelsChanged(IReadOnlyList<Channel> channels)
    {
        // A pushed list replaces the held list wholesale; nothing is merged.
        _channels = channels;
        ChannelsChanged?.Invoke(channels);
    }

    private void OnChannelDeleted(ChannelDeletedNotification notification)
    {
        // A new list is built rather than the old one edited, so lists already handed out stay
        // unchanged. For ids 1, 2, 3 and a deletion of 2, the result is 1, 3. An unknown id yields
        // an equal copy. ChannelsChanged is not raised here.
        _channels = _channels.Where(c => c.Id != notification.ChannelId).ToList();
        ChannelDeleted?.Invoke(notification);
    }

    private static async Task<IReadOnlyList<T>> CollectStreamAsync<T>(IAsyncEnumerable<T> source)
    {
        var list = new List<T>();
        await foreach (var item in source)
            list.Add(item);
        return list;
    }
}
