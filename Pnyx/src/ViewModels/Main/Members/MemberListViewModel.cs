using System.Collections.ObjectModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Evlatia.Charon.Client.DependencyInjection.Contracts.Services;
using Evlatia.Charon.Client.Models;
using Pnyx.Infrastructure.Avatars;
using Pnyx.ViewModels.Main.Shared;

namespace Pnyx.ViewModels.Main.Members;

/// <summary>
/// The member column: every known user, online ones first, each list by name. Follows the user
/// list, presence and roles as they change (their events arrive off the UI thread).
/// </summary>
public sealed partial class MemberListViewModel : ViewModelBase
{
    private readonly IUserService _userService;
    private readonly IRoleService _roleService;
    private readonly IBitmapAvatarService _avatarService;
    private readonly UserContextMenuFactory _menuFactory;
    private readonly Dictionary<string, MemberItemViewModel> _items = new();

    [ObservableProperty] private string _onlineHeader = "ONLINE — 0";
    [ObservableProperty] private string _offlineHeader = "OFFLINE — 0";

    public MemberListViewModel(
        IUserService userService,
        IRoleService roleService,
        IBitmapAvatarService avatarService,
        UserContextMenuFactory menuFactory)
    {
        _userService = userService;
        _roleService = roleService;
        _avatarService = avatarService;
        _menuFactory = menuFactory;
        _userService.UsersChanged += _ => Dispatcher.UIThread.Post(Refresh);
        _userService.PresenceChanged += _ => Dispatcher.UIThread.Post(Refresh);
        _roleService.RolesChanged += _ => Dispatcher.UIThread.Post(Refresh);
        Refresh();
    }

    public ObservableCollection<MemberItemViewModel> OnlineMembers { get; } = new();

    public ObservableCollection<MemberItemViewModel> OfflineMembers { get; } = new();

    /// <summary>Rebuilds both lists from the services' current state; runs on the UI thread.</summary>
    public void Refresh()
    {
        IReadOnlyList<User> users = _userService.Users;
        var online = _userService.OnlineUserIds.ToHashSet();
        IReadOnlyList<Role> roles = _roleService.Roles;

        var current = new List<MemberItemViewModel>();
        foreach (User user in users)
        {
            // An item is kept while the user's name and avatar stay the same, so its avatar loads once.
            if (!_items.TryGetValue(user.Sub.Sub, out MemberItemViewModel? item)
                || item.User.Name != user.Name || item.User.AvatarBlobId != user.AvatarBlobId)
            {
                // The menu gets its avatar from the item's load below, so it is fetched once.
                item = new MemberItemViewModel(user, _menuFactory.Create(user.Sub.Sub, user.Name.Name, avatarBlobId: null));
                _items[user.Sub.Sub] = item;
                _ = LoadAvatarAsync(item);
            }

            item.IsOnline = online.Contains(user.Sub.Sub);
            item.NameColor = MemberItemViewModel.RoleColorFor(user.Sub.Sub, roles);
            current.Add(item);
        }

        foreach (string gone in _items.Keys.Except(current.Select(i => i.UserSub)).ToList())
        {
            _items.Remove(gone);
        }

        Fill(OnlineMembers, current.Where(i => i.IsOnline));
        Fill(OfflineMembers, current.Where(i => !i.IsOnline));
        OnlineHeader = $"ONLINE — {OnlineMembers.Count}";
        OfflineHeader = $"OFFLINE — {OfflineMembers.Count}";
    }

    private static void Fill(ObservableCollection<MemberItemViewModel> target, IEnumerable<MemberItemViewModel> items)
    {
        List<MemberItemViewModel> sorted = items.OrderBy(i => i.DisplayName, StringComparer.OrdinalIgnoreCase).ToList();
        if (!sorted.SequenceEqual(target))
        {
            target.Clear();
            foreach (MemberItemViewModel item in sorted)
            {
                target.Add(item);
            }
        }
    }

    private async Task LoadAvatarAsync(MemberItemViewModel item)
    {
        var avatar = await _avatarService.ResolveAsync(item.User.AvatarBlobId).ConfigureAwait(false);
        if (avatar != null)
        {
            Dispatcher.UIThread.Post(() =>
            {
                item.AvatarImage = avatar;
                item.ContextMenuViewModel.SetAvatar(avatar);
            });
        }
    }
}
