/*
 * Public contract for admin operations: one-time initialization that returns the created user,
 * listing users, and creating or destroying users.
 */
using Symeren.Client.Models;

namespace Symeren.Client.Contracts;

public interface IAdminApi
{
    Task<User> InitializeAsync(InitializeRequestBody request);
    Task<IReadOnlyList<User>> GetUsersAsync();
    Task CreateUserAsync(CreateUserRequestBody request);
    Task DestroyUserAsync(DestroyUserRequestBody request);
}
