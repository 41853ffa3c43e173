using System.Text.Json.Serialization;

namespace Evlatia.Charon.Client.Models;

public sealed record RoleId(Guid Id);

/// <summary>
/// A role: the higher its Position, the higher it ranks. Members holds the subs of its users.
/// </summary>
public sealed record Role(
    RoleId Id,
    string Name,
    string? Color,
    int Position,
    IReadOnlyList<Permission> Permissions,
    IReadOnlyList<string> Members);

/// <summary>
/// What a new role starts with; the server gives it its id and puts it on top.
/// </summary>
public sealed record CustomRole(string Name, string? Color, IReadOnlyList<Permission> Permissions);

public sealed record RoleSort(RoleId RoleId, int Position);

/// <summary>
/// A right a role grants; each right is its own subclass.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(ManageChannelsPermission), "manageChannels")]
[JsonDerivedType(typeof(ManageRolesPermission), "manageRoles")]
[JsonDerivedType(typeof(KickParticipantsPermission), "kickParticipants")]
public abstract record Permission;

public sealed record ManageChannelsPermission : Permission;

public sealed record ManageRolesPermission : Permission;

public sealed record KickParticipantsPermission : Permission;
