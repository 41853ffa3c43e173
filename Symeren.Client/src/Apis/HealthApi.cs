/*
 * Probes the server's readiness endpoint and reports the outcome as a bool instead of throwing.
 */
using Symeren.Client.Contracts;

namespace Symeren.Client.Apis;

internal sealed class HealthApi : IHealthApi
{
    private readonly HttpClient _httpClient;

    public HealthApi(HttpClient client)
    {
        _httpClient = client;
    }

    public async Task<bool> IsHealthyAsync()
    {
        try
        {
            var requestMessage = new HttpRequestMessage(HttpMethod.Get, "/health/readyz");
            var result = await _httpClient.SendAsync(requestMessage);
            result.EnsureSuccessStatusCode();
            return true;
        }
        catch
        {
            // Any exception maps to false, whether it is a transport failure or a non-success
            // status.
            return false;
        }
    }
}
