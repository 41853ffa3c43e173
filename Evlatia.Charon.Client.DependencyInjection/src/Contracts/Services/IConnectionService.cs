using Evlatia.Charon.Client.Authentication;
using Evlatia.Charon.Client.DependencyInjection.Models;

namespace Evlatia.Charon.Client.DependencyInjection.Contracts.Services;

/// <summary>
/// Owns the socket lifecycle; State and IsReady are separate, so a connected client may not be
/// ready yet.
/// </summary>
public interface IConnectionService
{
    ConnectionState State { get; }
    bool IsReady { get; }
    /// <summary>
    /// Null while no principal is authenticated.
    /// </summary>
    Principal? Principal { get; }

    /// <summary>
    ///     Raised when the overall connection state changes.
    /// </summary>
    event Action<ConnectionState>? ConnectionStateChanged;

    /// <summary>
    ///     Raised when the client readiness changes.
    /// </summary>
    event Action<bool>? IsReadyChanged;

    Task ConnectAsync(CancellationToken cancellationToken = default);
    Task DisconnectAsync(CancellationToken cancellationToken = default);
}
