/*
 * Immutable record pairing a role name, its assigned flag and an asynchronous toggle command.
 */
using CommunityToolkit.Mvvm.Input;

namespace Pnyx.ViewModels.Main.Shared;
public sealed record RoleAssignmentEntry(
    string RoleName,
    bool IsAssigned,
    IAsyncRelayCommand ToggleCommand);
