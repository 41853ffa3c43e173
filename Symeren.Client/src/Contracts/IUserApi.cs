/*
 * Public contract for the current user's profile, registered access keys, and public key creation
 * and removal.
 */
using Symeren.Client.Models;

namespace Symeren.Client.Contracts;

public interface IUserApi
{
    Task<User> GetUserAsync();
    Task<IReadOnlyList<AccessKey>> GetRegisteredKeysAsync();
    Task CreatePublicKeyAsync(CreatePublicKeyRequestBody request);
    Task DestroyPublicKeyAsync(DestroyPublicKeyRequestBody request);
}
