using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Pnyx.ViewModels.Main.Shared;

/// <summary>
/// The top of a user's context menu: avatar (or initials on the user's colour), names, online dot
/// and whether the user is in a voice channel.
/// </summary>
public sealed partial class UserContextMenuHeaderViewModel : ViewModelBase
{
    [ObservableProperty] private Bitmap? _avatarImage;
    [ObservableProperty] private bool _isOnline;
    [ObservableProperty] private bool _isInVoice;

    public UserContextMenuHeaderViewModel(string displayName, string username, string avatarColor)
    {
        DisplayName = displayName;
        Username = username;
        Initials = string.IsNullOrEmpty(displayName) ? "?" : displayName[0].ToString().ToUpperInvariant();
        AvatarBrush = new SolidColorBrush(Color.Parse(avatarColor));
    }

    public string DisplayName { get; }

    public string Username { get; }

    public string Initials { get; }

    public IBrush AvatarBrush { get; }
}
