/*
 * Keeps the text and voice channel lists in step with the channel service. Apply receives the
 * whole list on each change and merges it into the existing items, so the selection and tiles
 * carry over. Every service and RTC event is posted to the UI thread before it touches an item.
 * The constructor subscribes first and then applies the current list once. Speaking changes and
 * RTC participant state update single tiles found by FindTile, while connect and disconnect only
 * refresh which voice item is marked current. Joining, watching a screen share and editing reach
 * the items as callbacks, and the state they set (_joining, _watchedUserSub, WatchedScreenShare,
 * EditChannel) lives here.
 */
using System.Collections.ObjectModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Evlatia.Charon.Client.DependencyInjection.Contracts.Services;
using Evlatia.Charon.Client.DependencyInjection.Models;
using Evlatia.Charon.Client.Models;
using Evlatia.Charon.Client.Rtc;
using Pnyx.Infrastructure.Avatars;
using Pnyx.ViewModels.Main.Shared;
using Pnyx.ViewModels.Main.Toasts;
using Pnyx.ViewModels.Main.Voice;

namespace Pnyx.ViewModels.Main.Channels;

/// <summary>
/// The channel column: text channels (one of them selected, whose messages the message area shows)
/// and voice channels with one tile per user in them. Follows IChannelService and IRtcService, whose
/// events arrive off the UI thread.
/// </summary>
public sealed partial class ChannelListViewModel : ViewModelBase
{
    private readonly IChannelService _channelService;
    private readonly IRtcService _rtcService;
    private readonly IBitmapAvatarService _avatarService;
    private readonly UserContextMenuFactory _menuFactory;
    private readonly IToastService _toastService;
    /// <summary>
    /// True while a JoinAsync call awaits the service; clicks on any voice channel return early
    /// until it clears.
    /// </summary>
    private bool _joining;
    /// <summary>
    /// Sub of the user whose share WatchedScreenShare shows, set only when a share is opened; Apply
    /// compares members against it to close the view.
    /// </summary>
    private string? _watchedUserSub;

    /// <summary>The selected text channel's item; the view's list binds it.</summary>
    [ObservableProperty] private TextChannelItemViewModel? _selectedTextChannelItem;

    /// <summary>The channel whose messages the message area shows; a new value on each selection or rename.</summary>
    [ObservableProperty] private Channel? _selectedTextChannel;

    /// <summary>The Edit Channel overlay while it is open.</summary>
    [ObservableProperty] private EditChannelViewModel? _editChannel;

    /// <summary>The screen share shown in the message area while one is watched.</summary>
    [ObservableProperty] private ScreenShareViewModel? _watchedScreenShare;

    public ChannelListViewModel(
        IChannelService channelService,
        IRtcService rtcService,
        IBitmapAvatarService avatarService,
        UserContextMenuFactory menuFactory,
        IToastService toastService)
    {
        _channelService = channelService;
        _rtcService = rtcService;
        _avatarService = avatarService;
        _menuFactory = menuFactory;
        _toastService = toastService;

        // Each event carries the whole list; Apply changes bound collections, so it must run on
        // the UI thread.
        _channelService.ChannelsChanged += channels => Dispatcher.UIThread.Post(() => Apply(channels));
        _channelService.VoiceParticipantSpeakingChanged += (channelId, userSub, isSpeaking) =>
            Dispatcher.UIThread.Post(() =>
            {
                // When no tile matches the channel and user, the change is dropped; the next Apply
                // sets IsSpeaking from the sessions anyway.
                if (FindTile(channelId, userSub) is { } tile)
                {
                    tile.IsSpeaking = isSpeaking;
                }
            });
        _rtcService.ParticipantStateChanged += participant => Dispatcher.UIThread.Post(() =>
        {
            // RTC state is looked up only in the channel of this client's call; with no current
            // channel the event is ignored.
            if (_rtcService.CurrentChannelId is { } channelId && FindTile(channelId, participant.UserSub) is { } tile)
            {
                tile.Apply(participant);
            }
        });
        _rtcService.Connected += () => Dispatcher.UIThread.Post(UpdateCurrentChannel);
        _rtcService.Disconnected += () => Dispatcher.UIThread.Post(UpdateCurrentChannel);
        // The view closes only when the removed track is the same source object being shown; other
        // removals leave it open.
        _rtcService.ScreenShareTrackRemoved += (_, source) => Dispatcher.UIThread.Post(() =>
        {
            if (WatchedScreenShare?.Source == source)
            {
                WatchedScreenShare = null;
            }
        });
        // Runs after subscribing; an event posted in between simply applies a newer list again
        // later.
        Apply(_channelService.Channels);
    }

    public ObservableCollection<TextChannelItemViewModel> TextChannels { get; } = new();

    public ObservableCollection<VoiceChannelItemViewModel> VoiceChannels { get; } = new();

    /// <summary>
    /// A null selection leaves SelectedTextChannel as it was; Apply clears it itself once no text
    /// channels remain.
    /// </summary>
    partial void OnSelectedTextChannelItemChanged(TextChannelItemViewModel? value)
    {
        if (value != null)
        {
            SelectedTextChannel = value.Channel;
        }
    }

    /// <summary>Brings both lists in line with the service's channel list; runs on the UI thread.</summary>
    public void Apply(IReadOnlyList<ChannelView> channels)
    {
        // OrderBy is stable, so channels with equal Position keep the service's order.
        List<ChannelView> ordered = channels.OrderBy(c => c.Channel.Position).ToList();

        var textItems = new List<TextChannelItemViewModel>();
        foreach (ChannelView view in ordered.Where(c => c.Channel.Type == ChannelType.Text))
        {
            // Items are matched by channel id, so an item, and the selection with it, survives
            // updates.
            TextChannelItemViewModel? item = TextChannels.FirstOrDefault(t => t.Channel.Id == view.Channel.Id);
            if (item == null)
            {
                item = new TextChannelItemViewModel(view.Channel, OpenEditChannel);
            }
            else if (item.Channel != view.Channel)
            {
                // Channel takes a with expression elsewhere, so the comparison above is by value
                // and a rename counts as a change; the selected item republishes
                // SelectedTextChannel so the message area sees it.
                item.Channel = view.Channel;
                if (item == SelectedTextChannelItem)
                {
                    SelectedTextChannel = item.Channel;
                }
            }

            textItems.Add(item);
        }

        Sync(TextChannels, textItems);
        // A selection whose channel vanished, or none at all, falls to the first text channel;
        // with no text channels both properties end up null.
        if (SelectedTextChannelItem == null || !TextChannels.Contains(SelectedTextChannelItem))
        {
            SelectedTextChannelItem = TextChannels.FirstOrDefault();
            if (SelectedTextChannelItem == null)
            {
                SelectedTextChannel = null;
            }
        }

        var voiceItems = new List<VoiceChannelItemViewModel>();
        foreach (ChannelView view in ordered.Where(c => c.Channel.Type == ChannelType.Voice))
        {
            VoiceChannelItemViewModel item = VoiceChannels.FirstOrDefault(v => v.Channel.Id == view.Channel.Id)
                ?? new VoiceChannelItemViewModel(view.Channel, JoinAsync, OpenEditChannel);
            // Assigned every time; the generated setter raises a change only when the value
            // differs.
            item.Channel = view.Channel;
            ApplyParticipants(item, view.VoiceMembers);
            voiceItems.Add(item);
        }

        Sync(VoiceChannels, voiceItems);
        // New voice items start with IsCurrent false, so the marks are recomputed after every
        // sync.
        UpdateCurrentChannel();

        // A watched screen share closes once its user no longer shares in any voice channel.
        if (WatchedScreenShare != null && !ordered.SelectMany(c => c.VoiceMembers)
                .Any(m => m.UserSub == _watchedUserSub && m.IsScreenSharing))
        {
            WatchedScreenShare = null;
        }
    }

    /// <summary>
    /// One tile per user: DeviceCount is that user's number of sessions; the user speaks or shares when
    /// any session does, and is muted or deafened when every session is.
    /// </summary>
    private void ApplyParticipants(VoiceChannelItemViewModel item, IReadOnlyList<VoiceParticipantView> members)
    {
        var tiles = new List<VoiceParticipantViewModel>();
        // Grouping by UserSub gives a user on several devices one tile; the first session in
        // member order supplies the name and avatar.
        foreach (IGrouping<string, VoiceParticipantView> sessions in members.GroupBy(m => m.UserSub))
        {
            VoiceParticipantView first = sessions.First();
            // Pending only when every session is; one pending plus one joined session gives a
            // non-pending tile.
            bool isPending = sessions.All(s => s.IsPending);
            var key = new VoiceTileKey(first.DisplayName ?? first.UserSub, first.AvatarBlobId, isPending,
                sessions.Any(s => s.IsScreenSharing));
            VoiceParticipantViewModel? tile = item.Participants.FirstOrDefault(p => p.UserSub == sessions.Key);
            // VoiceTileKey is a record compared by value; a missing key yields null, so a new user
            // or a changed name, avatar, pending or sharing state builds a fresh tile, since those
            // are fixed at construction.
            if (tile == null || item.TileKeys.GetValueOrDefault(sessions.Key) != key)
            {
                tile = CreateTile(sessions.Key, key);
                item.TileKeys[sessions.Key] = key;
            }

            tile.IsSpeaking = sessions.Any(s => s.IsSpeaking);
            tile.IsMicMuted = sessions.All(s => s.IsMuted);
            tile.IsDeafened = sessions.All(s => s.IsDeafened);
            // Pending sessions are not counted but the minimum is 1: two joined and one pending
            // give 2, all pending give 1.
            tile.DeviceCount = Math.Max(1, sessions.Count(s => !s.IsPending));
            // In the channel of this client's call, RTC participant state overrides the other
            // values except speaking, which stays the OR across sessions.
            if (_rtcService.CurrentChannelId == item.Id
                && _rtcService.Participants.FirstOrDefault(p => p.UserSub == sessions.Key) is { } participant)
            {
                tile.ApplyExceptSpeaking(participant);
            }

            tiles.Add(tile);
        }

        // ToList copies the leftover keys first, because the dictionary can't change while Except
        // enumerates it.
        foreach (string gone in item.TileKeys.Keys.Except(tiles.Select(t => t.UserSub)).ToList())
        {
            item.TileKeys.Remove(gone);
        }

        // A rebuilt tile is a new object, so Sync inserts it and the old one is pushed past the
        // kept range and removed.
        Sync(item.Participants, tiles);
    }

    private VoiceParticipantViewModel CreateTile(string userSub, VoiceTileKey key)
    {
        bool isSelf = _menuFactory.IsSelf(userSub);
        // Only a tile built while the user shares gets a watch action; since sharing is in the
        // key, starting or stopping a share rebuilds it. Own tiles get no volume setter.
        var tile = new VoiceParticipantViewModel(
            userSub,
            key.DisplayName,
            isSpeaking: false,
            isMicMuted: false,
            isDeafened: false,
            _avatarService,
            key.AvatarBlobId ?? string.Empty,
            isPending: key.IsPending,
            isScreenSharing: key.IsScreenSharing,
            onWatchScreenShare: key.IsScreenSharing ? () => WatchScreenShare(userSub, key.DisplayName) : null,
            initialVolume: _menuFactory.GetVolume(userSub),
            onVolumeChanged: isSelf ? null : _menuFactory.VolumeSetter(userSub),
            isSelf: isSelf,
            kickCommandFactory: _menuFactory.KickCommandFactory(userSub),
            roleItemsFactory: _menuFactory.RoleItemsFactory(userSub));
        // Tiles exist only for users in a voice channel, so the header shows them online, and in
        // voice unless every session is pending.
        tile.ContextMenu.Header.IsOnline = true;
        tile.ContextMenu.Header.IsInVoice = !key.IsPending;
        return tile;
    }

    private async Task JoinAsync(VoiceChannelItemViewModel item)
    {
        // Clicking the channel this client is in (or is joining) does nothing more.
        if (_joining || _rtcService.CurrentChannelId == item.Id)
        {
            return;
        }

        // Set before awaiting so a second click returns early; finally clears it whether the join
        // succeeded or threw.
        _joining = true;
        try
        {
            await _rtcService.JoinAsync(item.Id);
        }
        catch (Exception ex)
        {
            // A failed join becomes a toast instead of escaping the command.
            _toastService.Enqueue("Could not join voice", ex.Message);
        }
        finally
        {
            _joining = false;
            // Refreshes the marks against CurrentChannelId right after the attempt, whatever its
            // outcome.
            UpdateCurrentChannel();
        }
    }

    /// <summary>Shows the user's screen share in the message area: the own capture, or the participant's track.</summary>
    private void WatchScreenShare(string userSub, string displayName)
    {
        bool isSelf = _menuFactory.IsSelf(userSub);
        // For another user, the first of their RTC sessions that yields a screen-share source is
        // used, in participant-list order.
        IVideoSource? source = isSelf
            ? _rtcService.GetLocalScreenShareSource()
            : _rtcService.Participants
                .Where(p => p.UserSub == userSub)
                .Select(p => _rtcService.GetParticipantScreenShareSource(p.SessionId))
                .FirstOrDefault(s => s != null);
        // Without a source a toast is shown and any share already being watched stays open.
        if (source == null)
        {
            _toastService.Enqueue("Screen share", $"No screen share of {displayName} to watch.");
            return;
        }

        // The close action only clears the property; _watchedUserSub keeps its value until the
        // next share is opened.
        _watchedUserSub = userSub;
        WatchedScreenShare = new ScreenShareViewModel(source, $"{displayName}'s screen", () => WatchedScreenShare = null);
    }

    /// <summary>
    /// Each open builds a fresh overlay from the channel as it is now; its close callback clears
    /// the property.
    /// </summary>
    private void OpenEditChannel(Channel channel) =>
        EditChannel = new EditChannelViewModel(_channelService, channel, () => EditChannel = null);

    private void UpdateCurrentChannel()
    {
        string? current = _rtcService.CurrentChannelId;
        foreach (VoiceChannelItemViewModel item in VoiceChannels)
        {
            item.IsCurrent = item.Id == current;
        }
    }

    /// <summary>
    /// Null when the channel or that user's tile is not listed.
    /// </summary>
    private VoiceParticipantViewModel? FindTile(string channelId, string userSub) =>
        VoiceChannels.FirstOrDefault(c => c.Id == channelId)?.Participants.FirstOrDefault(p => p.UserSub == userSub);

    /// <summary>Makes the collection hold the items in that order, moving rather than re-adding kept ones.</summary>
    private static void Sync<T>(ObservableCollection<T> target, IReadOnlyList<T> items)
    {
        // Items must be distinct; after step i, target[0..i] equals items[0..i]. Example: target
        // [A,B,C], items [C,A]: C moves from 2 to 0 giving [C,A,B], A is already at 1, and B is
        // cut off the end.
        for (int i = 0; i < items.Count; i++)
        {
            int index = target.IndexOf(items[i]);
            if (index == i)
            {
                continue;
            }

            if (index < 0)
            {
                target.Insert(i, items[i]);
            }
            else
            {
                target.Move(index, i);
            }
        }

        // Anything left past the kept range is no longer listed and is removed from the end.
        while (target.Count > items.Count)
        {
            target.RemoveAt(target.Count - 1);
        }
    }
}
