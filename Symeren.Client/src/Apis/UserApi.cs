/*
 * Wraps the current user's endpoints: reading the profile and the registered access keys, and
 * posting requests to create or destroy a public key. Each method calls the provider's
 * EnsureAuthenticated before building its request, so the provider must be authenticated first.
 * EnsureSuccessStatusCode surfaces non-success statuses as HttpRequestException. The create and
 * destroy calls return nothing further, while the reads deserialize the body with default
 * JsonSerializer options.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Symeren.Client.Contracts;
using Symeren.Client.Models;

namespace Symeren.Client.Apis;

internal sealed class UserApi : IUserApi
{
    private readonly HttpClient _httpClient;
    private readonly SymeRenProvider _authProvider;

    public UserApi(HttpClient client, SymeRenProvider authProvider)
    {
        _httpClient = client;
        _authProvider = authProvider;
    }

    public async Task<User> GetUserAsync()
    {
        _authProvider.EnsureAuthenticated();
        
        var requestMessage = new HttpRequestMessage(HttpMethod.Get, "/user");
        var responseMessage = await _httpClient.SendAsync(requestMessage);
        responseMessage.EnsureSuccessStatusCode();
        
        var result = JsonSerializer.Deserialize<User>(await responseMessage.Content.ReadAsStringAsync());
        // Only a body that deserializes to null, such as a JSON null, reaches this throw; a
        // not-found status code already fails earlier in EnsureSuccessStatusCode.
        return result ?? throw new Exception("User not found");
    }

    public async Task<IReadOnlyList<AccessKey>> GetRegisteredKeysAsync()
    {
        _authProvider.EnsureAuthenticated();
        
        var requestMessage = new HttpRequestMessage(HttpMethod.Get, "/user/keys");
        var responseMessage = await _httpClient.SendAsync(requestMessage);
        responseMessage.EnsureSuccessStatusCode();
        
        var result = JsonSerializer.Deserialize<List<AccessKey>>(await responseMessage.Content.ReadAsStringAsync());
        // An empty JSON array passes through as an empty list, and only a null result throws.
        return result ?? throw new Exception("No access keys found");
    }

    public async Task CreatePublicKeyAsync(CreatePublicKeyRequestBody request)
    {
        _authProvider.EnsureAuthenticated();
        
        var requestMessage = new HttpRequestMessage(HttpMethod.Post, "/user/key/create");
        requestMessage.Content = JsonContent.Create(request);
        
        var result = await _httpClient.SendAsync(requestMessage);
        result.EnsureSuccessStatusCode();
    }

    public async Task DestroyPublicKeyAsync(DestroyPublicKeyRequestBody request)
    {
        _authProvider.EnsureAuthenticated();
        
        var requestMessage = new HttpRequestMessage(HttpMethod.Post, "/user/key/destroy");
        requestMessage.Content = JsonContent.Create(request);
        
        var result = await _httpClient.SendAsync(requestMessage);
        result.EnsureSuccessStatusCode();
    }
}
