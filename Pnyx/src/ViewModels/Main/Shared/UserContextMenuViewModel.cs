using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Pnyx.ViewModels.Main.Shared;

/// <summary>
/// What a user's context menu offers. The <c>UserContextMenu</c> control shows the header, then only
/// the items whose command or factory was given; the factories run each time the menu opens, so
/// permissions are checked as they stand then.
/// </summary>
public sealed partial class UserContextMenuViewModel : ViewModelBase
{
    private readonly Action<int>? _onVolumeChanged;

    /// <summary>Per-user volume in percent (100 = as received).</summary>
    [ObservableProperty] private int _volume;

    public UserContextMenuViewModel(
        string displayName,
        string userSub,
        string avatarColor,
        bool watchStreamAvailable,
        bool hasActiveStream,
        IRelayCommand? openChatCommand,
        IRelayCommand? watchScreenShareCommand,
        int initialVolume,
        Action<int>? onVolumeChanged,
        bool isSelf)
    {
        UserSub = userSub;
        Header = new UserContextMenuHeaderViewModel(displayName, userSub, avatarColor);
        WatchStreamAvailable = watchStreamAvailable;
        HasActiveStream = hasActiveStream;
        OpenChatCommand = openChatCommand;
        WatchScreenShareCommand = watchScreenShareCommand;
        _volume = initialVolume;
        _onVolumeChanged = onVolumeChanged;
        IsSelf = isSelf;
    }

    public string UserSub { get; }

    public UserContextMenuHeaderViewModel Header { get; }

    public bool WatchStreamAvailable { get; }

    public bool HasActiveStream { get; }

    public IRelayCommand? OpenChatCommand { get; }

    public IRelayCommand? WatchScreenShareCommand { get; }

    public bool IsSelf { get; }

    /// <summary>Watch stream shows for a user with an active stream and a watch command.</summary>
    public bool ShowWatchStream => WatchStreamAvailable && HasActiveStream && WatchScreenShareCommand != null;

    /// <summary>The volume slider shows for anyone but oneself, when a volume setter was given.</summary>
    public bool ShowVolume => !IsSelf && _onVolumeChanged != null;

    /// <summary>Yields the kick command, or null when kicking is not allowed or not possible.</summary>
    public Func<IAsyncRelayCommand?>? KickCommandFactory { get; set; }

    /// <summary>Yields one entry per role, or null when the user may not manage roles.</summary>
    public Func<IReadOnlyList<RoleAssignmentEntry>?>? RoleItemsFactory { get; set; }

    /// <summary>Gives the header's online and in-voice marks as they stand when the menu opens.</summary>
    public Func<(bool IsOnline, bool IsInVoice)>? StatusProvider { get; set; }

    public void SetAvatar(Bitmap? avatar) => Header.AvatarImage = avatar;

    /// <summary>Brings the header's marks up to date; called as the menu opens.</summary>
    public void RefreshStatus()
    {
        if (StatusProvider?.Invoke() is { } status)
        {
            Header.IsOnline = status.IsOnline;
            Header.IsInVoice = status.IsInVoice;
        }
    }

    partial void OnVolumeChanged(int value) => _onVolumeChanged?.Invoke(value);
}
