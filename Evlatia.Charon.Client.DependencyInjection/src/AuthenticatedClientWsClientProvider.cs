/*
 * Lazily builds one shared ClientWsClient. It picks an authentication provider for the configured
 * host, authenticates, puts the token into the client options and creates the client. A provider
 * is chosen from a per-host ResolverCache entry, or else by asking the host's discovery endpoint
 * for its issuer and offering it to each registered resolver. Later token refreshes from that
 * provider update CurrentPrincipal and are pushed to the client.
 */
using Evlatia.Charon.Client.Authentication;
using Evlatia.Charon.Client.DependencyInjection.Configuration;
using Evlatia.Charon.Client.DependencyInjection.Contracts;
using Evlatia.Charon.Client.Serialization;
using Microsoft.Extensions.Logging;
using System.Net.Http.Json;
using Microsoft.Extensions.DependencyInjection;

namespace Evlatia.Charon.Client.DependencyInjection;

internal sealed class AuthenticatedClientWsClientProvider
    : IAuthenticatedClientWsClientProvider
{
    private readonly IEnumerable<IAuthenticationResolver> _resolvers;
    private readonly EvlatiaClientConfiguration _configuration;
    private readonly IHttpClientFactory _httpClientFactory;
    /// <summary>
    /// Wraps the whole creation in one task, so every caller of GetClientAsync awaits the same
    /// authentication and gets the same client instance, whether that task succeeds or fails.
    /// </summary>
    private readonly Lazy<Task<ClientWsClient>> _client;

    public Principal? CurrentPrincipal { get; private set; }

    public AuthenticatedClientWsClientProvider(
        IEnumerable<IAuthenticationResolver> resolvers,
        EvlatiaClientConfiguration configuration,
        IHttpClientFactory httpClientFactory)
    {
        _resolvers         = resolvers;
        _configuration     = configuration;
        _httpClientFactory = httpClientFactory;
        _client            = new Lazy<Task<ClientWsClient>>(CreateClientAsync);
    }

    public ValueTask<ClientWsClient> GetClientAsync() => new(_client.Value);

    private async Task<ClientWsClient> CreateClientAsync()
    {
        IAuthenticationProvider provider = await ResolveProviderAsync();

        Principal principal = await provider.AuthenticateAsync().ConfigureAwait(false);

        CurrentPrincipal = principal;
        // This must happen before the client is constructed, because ClientWsClient is built from
        // these same options; it writes to the shared configuration object.
        _configuration.ClientOptions.AccessToken = principal.Token;

        var client = new ClientWsClient(
            _configuration.ClientOptions,
            new HermesJsonSerializer());

        // Refreshed tokens are forwarded without awaiting, so the handler returns at once and
        // CurrentPrincipal changes before the client has applied the new token.
        provider.OnRefresh += (_, refreshed) =>
        {
            CurrentPrincipal = refreshed;
            _ = client.RefreshTokenAsync(refreshed.Token);
        };

        return client;
    }

    private async Task<IAuthenticationProvider> ResolveProviderAsync()
    {
        // The cache key is the full base URI, path included, which ResolverCache lowercases and
        // strips of trailing slashes.
        var hostUrl = _configuration.ClientOptions.BaseUri.ToString();
        var cache   = ResolverCache.Load();

        // Verify the resolver is still registered before trusting the cached issuer.
        if (cache.TryGet(hostUrl, out var cached))
        {
            var resolver = _resolvers.FirstOrDefault(r => r.Name == cached.ResolverName);
            if (resolver is not null)
                return resolver.CreateProvider(cached.Issuer);

            // Resolver name in cache doesn't match any registered resolver —
            // evict and fall through to a fresh probe.
            cache.Evict(hostUrl);
        }

        var issuer = await DiscoverIssuerAsync(hostUrl).ConfigureAwait(false);

        // Resolvers are asked in registration order, and the first that accepts the issuer wins; a
        // cache hit skips both this check and the discovery request.
        foreach (var resolver in _resolvers)
        {
            if (await resolver.CanHandleAsync(issuer).ConfigureAwait(false))
            {
                cache.Set(hostUrl, issuer, resolver.Name);
                return resolver.CreateProvider(issuer);
            }
        }

        throw new UnresolvableIssuerException(issuer);
    }

    private async Task<string> DiscoverIssuerAsync(string hostUrl)
    {
        var http      = _httpClientFactory.CreateClient("EvlatiaCharon");
        var baseUri   = _configuration.ClientOptions.BaseUri;

        // Uri(Uri, string) resolves the path from the host root, so a BaseUri
        // configured with a sub-path still lands on the correct host-level endpoint.
        var discoveryUri = new Uri(baseUri, "/auth/discovery");

        try
        {
            var response = await http
                .GetFromJsonAsync<AuthDiscoveryResponse>(discoveryUri)
                .ConfigureAwait(false);

            // GetFromJsonAsync yields null when the body is the JSON literal null, which becomes
            // an error here rather than a null issuer.
            return (response
                ?? throw new InvalidOperationException(
                    $"GET {discoveryUri} returned an empty response.")).Issuer;
        }
        catch (HttpRequestException ex)
        {
            // Rewrapped only to add the discovery URI to the message, keeping the original
            // exception and status code; JSON parse errors are not caught and pass through
            // unchanged.
            throw new HttpRequestException(
                $"GET {discoveryUri} failed: {ex.Message}",
                ex,
                ex.StatusCode);
        }
    }

    // Internal — only this class consumes this shape.
    private sealed record AuthDiscoveryResponse(string Issuer);
}
