using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using Evlatia.Charon.Client.Models;
using Pnyx.ViewModels.Main.Messages;
using Pnyx.ViewModels.Main.Shared;

namespace Pnyx.ViewModels.Main.Members;

/// <summary>
/// One user in the member list: avatar (or initials on the user's colour), name in the colour of the
/// user's highest coloured role, online mark and the user's context menu.
/// </summary>
public sealed partial class MemberItemViewModel : ViewModelBase
{
    [ObservableProperty] private Bitmap? _avatarImage;
    [ObservableProperty] private bool _isOnline;
    [ObservableProperty] private string? _nameColor;

    public MemberItemViewModel(User user, UserContextMenuViewModel contextMenu)
    {
        User = user;
        DisplayName = user.Name.Name;
        Initials = string.IsNullOrEmpty(DisplayName) ? "?" : DisplayName[0].ToString().ToUpperInvariant();
        AvatarBrush = new SolidColorBrush(Color.Parse(AvatarColorPalette.ForSub(user.Sub.Sub)));
        ContextMenuViewModel = contextMenu;
    }

    /// <summary>The user as last listed; a change of name or avatar makes a new item.</summary>
    public User User { get; }

    public string UserSub => User.Sub.Sub;

    public string DisplayName { get; }

    public string Initials { get; }

    public IBrush AvatarBrush { get; }

    public UserContextMenuViewModel ContextMenuViewModel { get; }

    /// <summary>
    /// The colour of the highest role (by Position) that holds the user and has a colour; null for none.
    /// </summary>
    public static string? RoleColorFor(string userSub, IEnumerable<Role> roles) =>
        roles.Where(r => r.Members.Contains(userSub) && !string.IsNullOrEmpty(r.Color))
            .OrderByDescending(r => r.Position)
            .FirstOrDefault()?.Color;
}
