/*
 * Keeps a role list in step with the client and passes role create, update, delete and reorder
 * calls through to it. InitializeAsync, run by the connection service, attaches to the client's
 * RolesChanged and then collects every role from its async stream. Reset drops the client and
 * empties the list. Operations throw InvalidOperationException while no client is stored.
 */
using Evlatia.Charon.Client.DependencyInjection.Contracts.Services;
using Evlatia.Charon.Client.Models;

namespace Evlatia.Charon.Client.DependencyInjection.Services;

internal sealed class RoleService : IRoleService, IEvlatiaService
{
    private ClientWsClient? _client;
    private IReadOnlyList<Role> _roles = [];

    /// <inheritdoc/>
    public IReadOnlyList<Role> Roles => _roles;

    /// <inheritdoc/>
    public event Action<IReadOnlyList<Role>>? RolesChanged;

    /// <inheritdoc/>
    public async Task<Role> CreateAsync(CustomRole role, CancellationToken cancellationToken = default)
    {
        EnsureConnected();
        // The returned role is not added to Roles here; the list changes only through RolesChanged
        // or initialization.
        return await _client!.CreateRoleAsync(role, cancellationToken);
    }

    /// <inheritdoc/>
    public async Task<Role> UpdateAsync(Role role, CancellationToken cancellationToken = default)
    {
        EnsureConnected();
        return await _client!.UpdateRoleAsync(role, cancellationToken);
    }

    /// <inheritdoc/>
    public async Task DeleteAsync(RoleId roleId, CancellationToken cancellationToken = default)
    {
        EnsureConnected();
        await _client!.DeleteRoleAsync(roleId, cancellationToken);
    }

    /// <inheritdoc/>
    public async Task ReorderAsync(IReadOnlyList<RoleSort> sorts, CancellationToken cancellationToken = default)
    {
        EnsureConnected();
        await _client!.ReorderRolesAsync(sorts, cancellationToken);
    }

    async Task IEvlatiaService.InitializeAsync(ClientWsClient client, CancellationToken cancellationToken)
    {
        _client = client;
        // Attached before the stream is read, so a RolesChanged during the read updates _roles and
        // is then overwritten by the fully collected list.
        _client.RolesChanged += OnRolesChanged;

        // The list is swapped in whole, so a reader holding the old list keeps a consistent
        // snapshot.
        var roles = new List<Role>();
        await foreach (var role in client.GetRolesAsync(cancellationToken))
            roles.Add(role);
        _roles = roles;
        RolesChanged?.Invoke(_roles);
    }

    void IEvlatiaService.Reset()
    {
        if (_client is not null)
        {
            _client.RolesChanged -= OnRolesChanged;
            _client = null;
        }
        // Cleared without raising RolesChanged, so subscribers keep the last list until the next
        // initialization.
        _roles = [];
    }

    private void EnsureConnected()
    {
        if (_client is null)
        {
            throw new InvalidOperationException("Cannot perform operations while disconnected.");
        }
    }

    private void OnRolesChanged(IReadOnlyList<Role> roles)
    {
        _roles = roles;
        RolesChanged?.Invoke(roles);
    }
}
