/*
 * Caches the signed-in user, the full user list and the online user ids taken from a
 * ClientWsClient, and passes profile, avatar and client-config calls through to that client.
 * InitializeAsync stores the client, subscribes to its three change events, loads all three
 * snapshots at the same time, and then raises this service's events once. Reset detaches and
 * clears the cache. Every public operation calls EnsureConnected first, so it throws
 * InvalidOperationException before InitializeAsync or after Reset.
 */
using Microsoft.Extensions.DependencyInjection;
using Evlatia.Charon.Client.DependencyInjection.Configuration;
using Evlatia.Charon.Client.DependencyInjection.Contracts.Services;
using Evlatia.Charon.Client.DependencyInjection.Models;
using Evlatia.Charon.Client.Models;
using Evlatia.Hermes.Client.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
// ReSharper disable IdentifierTypo

namespace Evlatia.Charon.Client.DependencyInjection.Services;

internal sealed class UserService : IUserService, IEvlatiaService
{
    /// <summary>
    /// Null means disconnected: InitializeAsync sets it, Reset clears it, and EnsureConnected
    /// checks it.
    /// </summary>
    private ClientWsClient? _client;
    private User? _currentUser;
    /// <summary>
    /// Starts empty rather than null, so Users returns an empty list while disconnected.
    /// </summary>
    private IReadOnlyList<User> _users = [];
    private IReadOnlyList<string> _onlineUserIds = [];

    /// <inheritdoc/>
    public User? CurrentUser => _currentUser;

    /// <inheritdoc/>
    public IReadOnlyList<User> Users => _users;

    /// <inheritdoc/>
    public IReadOnlyList<string> OnlineUserIds => _onlineUserIds;

    /// <inheritdoc/>
    public event Action<User>? CurrentUserChanged;

    /// <inheritdoc/>
    public event Action<IReadOnlyList<User>>? UsersChanged;

    /// <inheritdoc/>
    public event Action<IReadOnlyList<string>>? PresenceChanged;

    /// <inheritdoc/>
    public async Task<User> UpdateProfileAsync(
        User user, CancellationToken cancellationToken = default)
    {
        EnsureConnected();
        // The null-forgiving operator relies on EnsureConnected throwing whenever _client is null.
        return await _client!.ModifyUserAsync(user, cancellationToken);
    }

    /// <inheritdoc/>
    public async Task<AvatarUploadTicket> PrepareAvatarUploadAsync(
        long fileSizeBytes, CancellationToken cancellationToken = default)
    {
        EnsureConnected();
        // Only the size is sent; the folder and file names are left null.
        var ticket = await _client!.PrepareAvatarUploadAsync(new PrepareUploadRequest(
            FileSizeBytes: fileSizeBytes,
            FolderName: null,
            FileName: null), cancellationToken);

        // BlobId is the segment after the last '/' in StableUrl. For example, "a/b/c" gives "c",
        // and a URL ending in '/' gives an empty string.
        return new AvatarUploadTicket(
            BlobId: ticket.StableUrl.Split('/').Last(),
            StableUrl: ticket.StableUrl,
            UploadUrl: ticket.UploadUrl,
            Method: ticket.Method,
            RequiredHeaders: ticket.RequiredHeaders);
    }

    /// <inheritdoc/>
    public async Task<User> ConfirmAvatarAsync(
        string blobId, CancellationToken cancellationToken = default)
    {
        EnsureConnected();
        return await _client!.ConfirmAvatarAsync(blobId, cancellationToken);
    }

    /// <inheritdoc/>
    public async Task<User> RemoveAvatarAsync(CancellationToken cancellationToken = default)
    {
        EnsureConnected();
        return await _client!.RemoveAvatarAsync(cancellationToken);
    }

    /// <inheritdoc/>
    public async Task<string?> GetClientConfigAsync(
        CancellationToken cancellationToken = default)
    {
        EnsureConnected();
        var json = await _client!.GetClientConfigAsync(cancellationToken);
        // Null and empty strings from the server both become null, so callers only need a null
        // check.
        return string.IsNullOrEmpty(json) ? null : json;
    }

    /// <inheritdoc/>
    public async Task SetClientConfigAsync(
        string json, CancellationToken cancellationToken = default)
    {
        EnsureConnected();
        await _client!.SetClientConfigAsync(new SetClientConfigRequest(json), cancellationToken);
    }

    async Task IEvlatiaService.InitializeAsync(ClientWsClient client, CancellationToken cancellationToken)
    {
        // The handlers are attached before the initial fetch starts.
        _client = client;
        _client.CurrentUserChanged += OnCurrentUserChanged;
        _client.UsersChanged += OnUsersChanged;
        _client.PresenceChanged += OnPresenceChanged;

        // All three requests start before any is awaited, so they run concurrently, and the user
        // stream is drained into a list. If any of them fails, WhenAll throws and the cached
        // values keep their previous contents.
        var usersTask = CollectStreamAsync(client.GetUsersAsync(cancellationToken));
        var currentUserTask = client.GetCurrentUserAsync(cancellationToken);
        var onlineTask = client.GetOnlineUsersAsync(cancellationToken);
        await Task.WhenAll(usersTask, currentUserTask, onlineTask);

        // Reading Result does not block here because WhenAll has already completed all three
        // tasks.
        _users = usersTask.Result;
        _currentUser = currentUserTask.Result;
        _onlineUserIds = onlineTask.Result;

        // Subscribers that attached before connecting receive the fresh snapshot in this order:
        // current user, users, presence.
        CurrentUserChanged?.Invoke(_currentUser);
        UsersChanged?.Invoke(_users);
        PresenceChanged?.Invoke(_onlineUserIds);
    }

    void IEvlatiaService.Reset()
    {
        // Handlers are removed from the same client they were added to, so its later events no
        // longer reach this service.
        if (_client is not null)
        {
            _client.CurrentUserChanged -= OnCurrentUserChanged;
            _client.UsersChanged -= OnUsersChanged;
            _client.PresenceChanged -= OnPresenceChanged;
            _client = null;
        }
        _currentUser = null;
        _users = [];
        _onlineUserIds = [];
    }

    private void EnsureConnected()
    {
        if (_client is null)
        {
            throw new InvalidOperationException("Cannot perform operations while disconnected.");
        }
    }

    #region Private helpers
    private void OnCurrentUserChanged(User user)
    {
        _currentUser = user;
        CurrentUserChanged?.Invoke(user);
    }

    /// <summary>
    /// After storing the list, the entry whose Sub matches the current user replaces _currentUser.
    /// CurrentUserChanged therefore fires before UsersChanged. If there is no match, or no current
    /// user, _currentUser stays as it is.
    /// </summary>
    private void OnUsersChanged(IReadOnlyList<User> users)
    {
        _users = users;
        if (_currentUser is not null)
        {
            var updated = users.FirstOrDefault(u => u.Sub == _currentUser.Sub);
            if (updated is not null)
            {
                OnCurrentUserChanged(updated);
            }
        }
        UsersChanged?.Invoke(users);
    }

    private void OnPresenceChanged(IReadOnlyList<string> onlineUserIds)
    {
        _onlineUserIds = onlineUserIds;
        PresenceChanged?.Invoke(onlineUserIds);
    }

    /// <summary>
    /// Buffers the whole async stream into a list. Cancellation comes only from the token given to
    /// the stream's source.
    /// </summary>
    private static async Task<IReadOnlyList<T>> CollectStreamAsync<T>(
        IAsyncEnumerable<T> source)
    {
        var result = new List<T>();
        await foreach (var item in source)
        {
            result.Add(item);
        }
        return result;
    }
    #endregion Private helpers
}
