/*
 * Fetches the server's JWKS and OpenID Connect discovery documents without any authentication
 * check. Each body is returned as a raw string without being parsed.
 */
using Symeren.Client.Contracts;

namespace Symeren.Client.Apis;

internal sealed class WellKnownApi : IWellKnownApi
{
    private readonly HttpClient _httpClient;

    public WellKnownApi(HttpClient client)
    {
        _httpClient = client;
    }

    public async Task<string> GetJwksAsync()
    {
        var requestMessage = new HttpRequestMessage(HttpMethod.Get, "/.well-known/jwks.json");
        var result = await _httpClient.SendAsync(requestMessage);
        result.EnsureSuccessStatusCode();
        // Callers get the JSON text exactly as sent and must parse and validate the keys or
        // configuration themselves.
        return await result.Content.ReadAsStringAsync();
    }

    public async Task<string> GetOpenIdConnectAsync()
    {
        var requestMessage = new HttpRequestMessage(HttpMethod.Get, "/.well-known/openid-configuration");
        var result = await _httpClient.SendAsync(requestMessage);
        result.EnsureSuccessStatusCode();
        return await result.Content.ReadAsStringAsync();
    }
}
