using Evlatia.Charon.Client.DependencyInjection.Contracts.Services;
using Evlatia.Charon.Client.Models;

namespace Pnyx.Core.Permissions;

/// <summary>
/// Answers from the current user and the role list: the owner holds every permission, anyone else
/// the permissions of the roles that list them as a member.
/// </summary>
internal sealed class PermissionService : IPermissionService
{
    private readonly IUserService _userService;
    private readonly IRoleService _roleService;

    public event Action? PermissionsInvalidated;

    public PermissionService(IUserService userService, IRoleService roleService)
    {
        _userService = userService;
        _roleService = roleService;
        _roleService.RolesChanged += _ => PermissionsInvalidated?.Invoke();
        _userService.CurrentUserChanged += _ => PermissionsInvalidated?.Invoke();
    }

    /// <summary>False while no user is signed in.</summary>
    public bool HasPermission<TPermission>() where TPermission : Permission
    {
        var user = _userService.CurrentUser;
        if (user is null)
            return false;
        return user.IsOwner || _roleService.Roles.Any(role =>
            role.Members.Contains(user.Sub.Sub) && role.Permissions.Any(p => p is TPermission));
    }

    public bool IsOwner() => _userService.CurrentUser?.IsOwner == true;
}
