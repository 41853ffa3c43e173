using Evlatia.Charon.Client.Authentication;

namespace Evlatia.Charon.Client.DependencyInjection.Contracts;

/// <summary>
/// Internal contract through which services obtain the authenticated socket client; callers should
/// await GetClientAsync rather than cache a client.
/// </summary>
interface IAuthenticatedClientWsClientProvider
{
    /// <summary>
    ///     The principal for the current authentication context, or null if the current client is not authenticated.
    /// </summary>
    Principal CurrentPrincipal { get; }

    /// <summary>
    ///     Gets an authenticated ClientWsClient, waiting for authentication if needed.
    /// </summary>
    ValueTask<ClientWsClient> GetClientAsync();
}
