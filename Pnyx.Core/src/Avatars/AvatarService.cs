using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using Evlatia.Charon.Client.DependencyInjection.Configuration;
using Evlatia.Charon.Client.DependencyInjection.Contracts.Services;

namespace Pnyx.Core.Avatars;

/// <summary>
/// Resolves an avatar blob id to a download URL. It sends an authenticated GET to
/// <c>/blobs/avatars/{id}</c> on a client that does not follow redirects and reads the <c>Location</c>
/// header of the redirect. The result is cached per blob id for a limited time.
/// </summary>
internal sealed class AvatarService : IAvatarService
{
    /// <summary>
    /// Cached links outlive no more than 25 minutes, so a link older than that is fetched again.
    /// </summary>
    private static readonly TimeSpan CacheTtl = TimeSpan.FromMinutes(25);

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IConnectionService _connectionService;
    private readonly EvlatiaClientConfiguration _configuration;
    private readonly ConcurrentDictionary<string, (string Url, DateTimeOffset Expires)> _cache = new();

    public AvatarService(IHttpClientFactory httpClientFactory, IConnectionService connectionService, EvlatiaClientConfiguration configuration)
    {
        _httpClientFactory = httpClientFactory;
        _connectionService = connectionService;
        _configuration = configuration;
    }

    public async Task<string?> ResolveUrlAsync(string blobId, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrEmpty(blobId))
            return null;

        // Expired entries are never removed; they stay until a later successful resolve overwrites
        // them.
        if (_cache.TryGetValue(blobId, out var cached) && cached.Expires > DateTimeOffset.UtcNow)
            return cached.Url;

        // Without a signed-in principal nothing is sent and nothing is cached, so a later call
        // retries.
        var token = _connectionService.Principal?.Token;
        if (token == null)
            return null;

        var baseUri = _configuration.ClientOptions.BaseUri.ToString().TrimEnd('/');
        using var request = new HttpRequestMessage(HttpMethod.Get, baseUri + "/blobs/avatars/" + blobId);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        // Must NOT follow the redirect — we want the Location header, not the bytes.
        using var http = _httpClientFactory.CreateClient("EvlatiaCharonNoRedirect");
        // Only headers are read, so the body is never downloaded before disposal.
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);

        // Any non-redirect status, including 200 with the image bytes, yields null and is not
        // cached.
        if (response.StatusCode is not (HttpStatusCode.Moved or HttpStatusCode.Redirect
            or HttpStatusCode.TemporaryRedirect or HttpStatusCode.PermanentRedirect))
        {
            return null;
        }

        var location = response.Headers.Location?.ToString();
        // A redirect without a Location header returns null and leaves the cache unchanged.
        if (location != null)
            _cache[blobId] = (location, DateTimeOffset.UtcNow + CacheTtl);
        return location;
    }
}
