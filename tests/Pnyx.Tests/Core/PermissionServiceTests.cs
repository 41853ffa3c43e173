/*
 * Checks the permission service against the server's roles: the first user to connect owns the
 * server and holds every permission, while later users hold only the permissions of roles that
 * list them. PermissionsInvalidated is counted with Interlocked, as it may fire on another thread,
 * and a TaskCompletionSource completes once RolesChanged reports a role with members. Before
 * sign-in, nothing is held.
 */
using Evlatia.Charon.Client.DependencyInjection.Contracts.Services;
using Evlatia.Charon.Client.Models;
using Pnyx.Core.Permissions;
using Xunit;

namespace Pnyx.Tests.Core;

public sealed class PermissionServiceTests
{
    [Fact]
    public async Task RoleMember_HoldsItsRolesPermissionsOnly_AndRoleChangesInvalidate()
    {
        await using var host = await CoreHost.StartAsync();
        // owner connects before user1, so user1 is not the owner.
        var owner = await host.ConnectOtherAsync("owner-sub"); // the first user on the server is its owner
        var permissions = host.Get<IPermissionService>();
        var invalidated = 0;
        permissions.PermissionsInvalidated += () => Interlocked.Increment(ref invalidated);
        await host.ConnectAsync();
        Assert.True(invalidated > 0); // the current user arrived
        Assert.False(permissions.IsOwner());
        Assert.False(permissions.HasPermission<ManageRolesPermission>());

        var rolesChanged = new TaskCompletionSource();
        host.Get<IRoleService>().RolesChanged += roles => { if (roles.Any(r => r.Members.Count > 0)) rolesChanged.TrySetResult(); };
        // Reset so the next assert counts only invalidations caused by the role change.
        invalidated = 0;
        var role = await owner.CreateRoleAsync(new CustomRole("Mods", null, [new ManageRolesPermission()]), CoreHost.Ct);
        // Members holds subs, so the role is given to user1 by its sub.
        await owner.UpdateRoleAsync(role with { Members = [host.Get<IUserService>().CurrentUser.Sub.Sub] }, CoreHost.Ct);
        // Waiting for a role with members, not only for the create, ensures the update reached
        // this client before permissions are checked.
        await rolesChanged.Task.WaitAsync(TimeSpan.FromSeconds(5), CoreHost.Ct);

        Assert.True(invalidated > 0);
        Assert.True(permissions.HasPermission<ManageRolesPermission>());
        // The role grants ManageRoles only, so KickParticipants stays denied.
        Assert.False(permissions.HasPermission<KickParticipantsPermission>());
        Assert.False(permissions.IsOwner());
    }

    [Fact]
    public async Task Owner_HoldsEveryPermissionWithoutRoles()
    {
        await using var host = await CoreHost.StartAsync();
        await host.ConnectAsync(); // first user: owner
        var permissions = host.Get<IPermissionService>();

        Assert.True(permissions.IsOwner());
        Assert.Empty(host.Get<IRoleService>().Roles);
        Assert.True(permissions.HasPermission<KickParticipantsPermission>());
        Assert.True(permissions.HasPermission<ManageChannelsPermission>());
    }

    [Fact]
    public async Task BeforeSignIn_HoldsNothing()
    {
        await using var host = new CoreHost();
        var permissions = host.Get<IPermissionService>();

        Assert.False(permissions.IsOwner());
        Assert.False(permissions.HasPermission<ManageChannelsPermission>());
    }
}
