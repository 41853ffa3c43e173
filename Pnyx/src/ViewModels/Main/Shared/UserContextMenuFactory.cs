using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using Evlatia.Charon.Client.DependencyInjection.Contracts.Services;
using Evlatia.Charon.Client.Models;
using Evlatia.Charon.Client.Rtc;
using Pnyx.Core.Permissions;
using Pnyx.Infrastructure.Avatars;
using Pnyx.ViewModels.Main.Messages;
using Pnyx.ViewModels.Main.Toasts;

namespace Pnyx.ViewModels.Main.Shared;

/// <summary>
/// Builds users' context menus with the actions the services back: per-user volume through
/// IRtcService, kick from voice and role toggles when the permission service allows them. Member
/// items, message rows and voice tiles take their menus (or the parts of them) from here.
/// </summary>
public sealed class UserContextMenuFactory
{
    private readonly IUserService _userService;
    private readonly IRoleService _roleService;
    private readonly IChannelService _channelService;
    private readonly IRtcService _rtcService;
    private readonly IPermissionService _permissionService;
    private readonly IBitmapAvatarService _avatarService;
    private readonly IToastService _toastService;

    public UserContextMenuFactory(
        IUserService userService,
        IRoleService roleService,
        IChannelService channelService,
        IRtcService rtcService,
        IPermissionService permissionService,
        IBitmapAvatarService avatarService,
        IToastService toastService)
    {
        _userService = userService;
        _roleService = roleService;
        _channelService = channelService;
        _rtcService = rtcService;
        _permissionService = permissionService;
        _avatarService = avatarService;
        _toastService = toastService;
    }

    /// <summary>
    /// A menu for that user, its header kept up to date with presence and voice when it opens.
    /// </summary>
    public UserContextMenuViewModel Create(string userSub, string displayName, string? avatarBlobId, IRelayCommand? openChatCommand = null)
    {
        bool isSelf = IsSelf(userSub);
        var menu = new UserContextMenuViewModel(
            displayName: displayName,
            userSub: userSub,
            avatarColor: AvatarColorPalette.ForSub(userSub),
            watchStreamAvailable: false,
            hasActiveStream: false,
            openChatCommand: openChatCommand,
            watchScreenShareCommand: null,
            initialVolume: GetVolume(userSub),
            onVolumeChanged: isSelf ? null : VolumeSetter(userSub),
            isSelf: isSelf)
        {
            KickCommandFactory = KickCommandFactory(userSub),
            RoleItemsFactory = RoleItemsFactory(userSub),
            StatusProvider = () => (_userService.OnlineUserIds.Contains(userSub), FindVoiceChannelId(userSub) != null),
        };
        _ = LoadAvatarAsync(menu, avatarBlobId);
        return menu;
    }

    public bool IsSelf(string userSub) => _userService.CurrentUser?.Sub.Sub == userSub;

    /// <summary>
    /// The volume (percent) set for the user's first voice session; 100 when none was set.
    /// </summary>
    public int GetVolume(string userSub) =>
        VoiceSessionIds(userSub).FirstOrDefault() is { } sessionId
            ? (int)Math.Round(_rtcService.GetParticipantVolume(sessionId) * 100)
            : 100;

    /// <summary>
    /// Sets the volume (percent) of every voice session the user has; IRtcService keeps it by
    /// session (1 = as received) and applies it to that session's audio.
    /// </summary>
    public Action<int> VolumeSetter(string userSub) => percent =>
    {
        foreach (string sessionId in VoiceSessionIds(userSub))
        {
            _ = RunAsync(() => _rtcService.SetParticipantVolumeAsync(sessionId, percent / 100f), "Volume change failed");
        }
    };

    /// <summary>Kick from the user's voice channel: only with the kick permission, not for oneself.</summary>
    public Func<IAsyncRelayCommand?> KickCommandFactory(string userSub) => () =>
    {
        if (IsSelf(userSub) || !_permissionService.HasPermission<KickParticipantsPermission>()
            || FindVoiceChannelId(userSub) is not { } channelId)
        {
            return null;
        }

        return new AsyncRelayCommand(() => RunAsync(() => _channelService.KickParticipantAsync(userSub, channelId), "Kick failed"));
    };

    /// <summary>One toggle per role, highest first: only with the manage-roles permission.</summary>
    public Func<IReadOnlyList<RoleAssignmentEntry>?> RoleItemsFactory(string userSub) => () =>
    {
        if (!_permissionService.HasPermission<ManageRolesPermission>())
        {
            return null;
        }

        return _roleService.Roles
            .OrderByDescending(r => r.Position)
            .Select(r => new RoleAssignmentEntry(
                r.Name,
                r.Members.Contains(userSub),
                new AsyncRelayCommand(() => RunAsync(() => ToggleRoleAsync(r.Id, userSub), "Role change failed"))))
            .ToList();
    };

    private async Task ToggleRoleAsync(RoleId roleId, string userSub)
    {
        // The role is read again at click time, so a change made since the menu opened is kept.
        Role role = _roleService.Roles.First(r => r.Id == roleId);
        IReadOnlyList<string> members = role.Members.Contains(userSub)
            ? [.. role.Members.Where(m => m != userSub)]
            : [.. role.Members, userSub];
        await _roleService.UpdateAsync(role with { Members = members });
    }

    private IEnumerable<string> VoiceSessionIds(string userSub) =>
        _channelService.Channels
            .SelectMany(c => c.VoiceMembers)
            .Where(m => m.UserSub == userSub && !m.IsPending)
            .Select(m => m.SessionId);

    private string? FindVoiceChannelId(string userSub) =>
        _channelService.Channels
            .FirstOrDefault(c => c.VoiceMembers.Any(m => m.UserSub == userSub && !m.IsPending))?
            .Channel.Id.Id.ToString();

    private async Task RunAsync(Func<Task> action, string failureTitle)
    {
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            _toastService.Enqueue(failureTitle, ex.Message);
        }
    }

    private async Task LoadAvatarAsync(UserContextMenuViewModel menu, string? avatarBlobId)
    {
        var avatar = await _avatarService.ResolveAsync(avatarBlobId).ConfigureAwait(false);
        if (avatar != null)
        {
            Dispatcher.UIThread.Post(() => menu.SetAvatar(avatar));
        }
    }
}
