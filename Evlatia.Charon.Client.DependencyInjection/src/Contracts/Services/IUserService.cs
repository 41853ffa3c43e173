/*
 * Declares the user contract: the current user, all users and online user ids, each with a change
 * event, plus profile, avatar and client configuration operations.
 */
using Evlatia.Charon.Client.DependencyInjection.Models;
using Evlatia.Charon.Client.Models;

namespace Evlatia.Charon.Client.DependencyInjection.Contracts.Services;

public interface IUserService
{
    User CurrentUser { get; }
    IReadOnlyList<User> Users { get; }
    IReadOnlyList<string> OnlineUserIds { get; }

    event Action<User> CurrentUserChanged;
    event Action<IReadOnlyList<User>> UsersChanged;
    event Action<IReadOnlyList<string>> PresenceChanged;

    Task<User> UpdateProfileAsync(User user, CancellationToken cancellationToken = default);
    /// <summary>
    /// Pairs with ConfirmAvatarAsync, which takes a blob id and returns a User.
    /// </summary>
    Task<AvatarUploadTicket> PrepareAvatarUploadAsync(long fileSizeBytes, CancellationToken cancellationToken = default);
    Task<User> ConfirmAvatarAsync(string blobId, CancellationToken cancellationToken = default);
    Task<User> RemoveAvatarAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// The result is nullable, while SetClientConfigAsync takes a JSON string.
    /// </summary>
    Task<string?> GetClientConfigAsync(CancellationToken cancellationToken = default);
    Task SetClientConfigAsync(string json, CancellationToken cancellationToken = default);
}
