using Evlatia.Charon.Client.Models;

namespace Pnyx.Core.Permissions;

/// <summary>
/// Permission queries for the connected account.
/// </summary>
public interface IPermissionService
{
    /// <summary>
    /// Whether the current user holds the given permission.
    /// </summary>
    bool HasPermission<TPermission>() where TPermission : Permission;

    /// <summary>Whether the current user is the connected server's owner.</summary>
    bool IsOwner();

    /// <summary>Fires when permissions need re-checking for the current user.</summary>
    event Action? PermissionsInvalidated;
}
