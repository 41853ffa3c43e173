/*
 * Represents one voice-channel participant as bindable state: speaking, mute, deafen, screen-share
 * and device-count flags, plus name, initial, colour and avatar. The constructor takes starting
 * values and optional callbacks, wraps the screen-share callback in a command and starts loading
 * the avatar in the background. Apply and ApplyExceptSpeaking copy later RTC participant updates
 * onto the flags. The context menu is built from the stored callbacks and factories the first time
 * it is read. The avatar load updates both the participant and any menu already built.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Evlatia.Charon.Client.Rtc;
using Pnyx.Infrastructure.Avatars;
using Pnyx.ViewModels.Main.Messages;
using Pnyx.ViewModels.Main.Shared;

namespace Pnyx.ViewModels.Main.Voice;

public sealed partial class VoiceParticipantViewModel : ViewModelBase
{
    /// <summary>
    /// Stays null until ContextMenu is first read, which then creates and caches it.
    /// </summary>
    private UserContextMenuViewModel? _contextMenu;
    private readonly int _initialVolume;
    private readonly Action<int>? _onVolumeChanged;
    private readonly IRelayCommand? _openChatCommand;
    private readonly bool _isSelf;
    /// <summary>
    /// These are handed to the menu as factories, not values, so the menu decides when the kick
    /// command and role list are produced.
    /// </summary>
    private readonly Func<IAsyncRelayCommand?>? _kickCommandFactory;
    private readonly Func<IReadOnlyList<RoleAssignmentEntry>?>? _roleItemsFactory;

    [ObservableProperty] private bool _isSpeaking;
    [ObservableProperty] private bool _isMicMuted;
    [ObservableProperty] private bool _isDeafened;
    [ObservableProperty] private bool _isScreenSharing;
    [ObservableProperty] private Bitmap? _avatar;

    public string UserSub { get; }
    public string DisplayName { get; }
    public string Initial { get; }
    public string AvatarColor { get; }
    public bool IsPending { get; }

    /// <summary>
    /// Pending participants render at 40% opacity. IsPending is get-only, so no change notification
    /// is needed.
    /// </summary>
    public double DisplayOpacity => IsPending ? 0.4 : 1.0;

    public bool ShowDeviceBadge => DeviceCount > 1;

    public IRelayCommand? WatchScreenShareCommand { get; }

    public UserContextMenuViewModel ContextMenu =>
        _contextMenu ??= CreateContextMenu();

    /// <summary>
    /// A change to DeviceCount also raises notification for ShowDeviceBadge, which is computed from
    /// it. A count of 2 shows the badge, while 1 or 0 hides it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowDeviceBadge))]
    private int _deviceCount = 1;

    public VoiceParticipantViewModel(
        string userSub,
        string displayName,
        bool isSpeaking,
        bool isMicMuted,
        bool isDeafened,
        IBitmapAvatarService avatarService,
        string avatarBlobId,
        bool isPending = false,
        bool isScreenSharing = false,
        int deviceCount = 1,
        Action? onWatchScreenShare = null,
        int initialVolume = 80,
        Action<int>? onVolumeChanged = null,
        IRelayCommand? openChatCommand = null,
        bool isSelf = false,
        Func<IAsyncRelayCommand?>? kickCommandFactory = null,
        Func<IReadOnlyList<RoleAssignmentEntry>?>? roleItemsFactory = null)
    {
        UserSub = userSub;
        DisplayName = displayName;
        Initial = string.IsNullOrEmpty(displayName) ? "?" : displayName[0].ToString().ToUpperInvariant();
        AvatarColor = AvatarColorPalette.ForSub(userSub);
        IsPending = isPending;
        // Setting the backing fields directly avoids raising property-changed notifications during
        // construction.
        _isSpeaking = isSpeaking;
        _isMicMuted = isMicMuted;
        _isDeafened = isDeafened;
        _isScreenSharing = isScreenSharing;
        _deviceCount = deviceCount;
        _initialVolume = initialVolume;
        _onVolumeChanged = onVolumeChanged;
        _openChatCommand = openChatCommand;
        _isSelf = isSelf;
        _kickCommandFactory = kickCommandFactory;
        _roleItemsFactory = roleItemsFactory;
        // With no callback the command stays null, and the same null is later given to the context
        // menu.
        WatchScreenShareCommand = onWatchScreenShare != null
            ? new RelayCommand(onWatchScreenShare)
            : null;
        _ = LoadAvatarAsync(avatarService, avatarBlobId);
    }

    internal void Apply(RtcParticipant participant)
    {
        IsSpeaking = participant.IsSpeaking;
        IsMicMuted = participant.IsMicMuted;
        IsDeafened = participant.IsDeafened;

        // Only latch IsScreenSharing from participant state; watch ownership is
        // managed by the watch command and must not be revoked by participant updates.
        if (participant.IsScreenSharing)
        {
            IsScreenSharing = true;
        }
    }

    /// <summary>
    /// Leaves IsSpeaking untouched but is otherwise the same as Apply, including the one-way latch
    /// on IsScreenSharing.
    /// </summary>
    internal void ApplyExceptSpeaking(RtcParticipant participant)
    {
        IsMicMuted = participant.IsMicMuted;
        IsDeafened = participant.IsDeafened;

        // A false value from the participant never clears the flag, so once set it stays true for
        // the life of this object.
        if (participant.IsScreenSharing)
        {
            IsScreenSharing = true;
        }
    }

    private async Task LoadAvatarAsync(IBitmapAvatarService avatarService, string avatarBlobId)
    {
        Bitmap? avatar = await avatarService.ResolveAsync(avatarBlobId).ConfigureAwait(false);
        // A menu built before the load completes receives the avatar here. A menu built after it
        // gets the avatar in CreateContextMenu, so both orders end with the same bitmap.
        Dispatcher.UIThread.Post(() =>
        {
            Avatar = avatar;
            _contextMenu?.SetAvatar(avatar);
        });
    }

    private UserContextMenuViewModel CreateContextMenu()
    {
        // Both stream flags are passed as true, whatever IsScreenSharing holds at the time.
        var menu = new UserContextMenuViewModel(
            displayName: DisplayName,
            userSub: UserSub,
            avatarColor: AvatarColor,
            watchStreamAvailable: true,
            hasActiveStream: true,
            openChatCommand: _openChatCommand,
            watchScreenShareCommand: WatchScreenShareCommand,
            initialVolume: _initialVolume,
            onVolumeChanged: _onVolumeChanged,
            isSelf: _isSelf)
        {
            KickCommandFactory = _kickCommandFactory,
            RoleItemsFactory = _roleItemsFactory,
        };
        // Copies any avatar already loaded into the new menu. While the load is still pending this
        // is null, and the posted update fills it in later.
        menu.SetAvatar(Avatar);
        return menu;
    }
}
