/*
 * Declares the role contract: a readable role list with a change event, and asynchronous create,
 * update, delete and reorder operations.
 */
using Evlatia.Charon.Client.Models;

namespace Evlatia.Charon.Client.DependencyInjection.Contracts.Services;

public interface IRoleService
{
    IReadOnlyList<Role> Roles { get; }

    event Action<IReadOnlyList<Role>> RolesChanged;

    /// <summary>
    /// Takes a CustomRole but returns a Role.
    /// </summary>
    Task<Role> CreateAsync(CustomRole role, CancellationToken cancellationToken = default);
    Task<Role> UpdateAsync(Role role, CancellationToken cancellationToken = default);
    Task DeleteAsync(RoleId roleId, CancellationToken cancellationToken = default);
    Task ReorderAsync(IReadOnlyList<RoleSort> sorts, CancellationToken cancellationToken = default);
}
