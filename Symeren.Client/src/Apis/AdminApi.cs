/*
 * Sends admin requests as JSON over the shared HttpClient. Each method builds a request, sends it,
 * and turns a non-success status into an HttpRequestException through EnsureSuccessStatusCode.
 * Every method except InitializeAsync first calls the provider's EnsureAuthenticated, so those
 * three need an authenticated provider before use. Responses that carry data are read as a string
 * and deserialized with default JsonSerializer options.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Symeren.Client.Contracts;
using Symeren.Client.Models;

namespace Symeren.Client.Apis;

internal sealed class AdminApi : IAdminApi
{
    private readonly HttpClient _httpClient;
    private readonly SymeRenProvider _authProvider;

    public AdminApi(HttpClient client, SymeRenProvider authProvider)
    {
        _httpClient = client;
        _authProvider = authProvider;
    }

    /// <summary>
    /// No authentication check runs before this post, unlike the other methods. A body that
    /// deserializes to null, such as the JSON literal null, becomes an exception rather than a null
    /// return.
    /// </summary>
    public async Task<User> InitializeAsync(InitializeRequestBody request)
    {
        var requestMessage = new HttpRequestMessage(HttpMethod.Post, "/admin/initialize");
        requestMessage.Content = JsonContent.Create(request);
        
        var responseMessage = await _httpClient.SendAsync(requestMessage);
        responseMessage.EnsureSuccessStatusCode();
        
        var result = JsonSerializer.Deserialize<User>(await responseMessage.Content.ReadAsStringAsync());
        return result ?? throw new Exception("No user info returned by the server indicating a critical failure");
    }

    public async Task<IReadOnlyList<User>> GetUsersAsync()
    {
        _authProvider.EnsureAuthenticated();
        
        var requestMessage = new HttpRequestMessage(HttpMethod.Get, "/admin/users");
        var responseMessage = await _httpClient.SendAsync(requestMessage);
        responseMessage.EnsureSuccessStatusCode();

        // A JSON null body yields null here, and the next line turns that into an exception; an
        // empty array gives an empty list.
        var result = JsonSerializer.Deserialize<List<User>>(await responseMessage.Content.ReadAsStringAsync());
        return result ?? throw new Exception("No user response returned by the server indicating a critical failure");
    }

    public async Task CreateUserAsync(CreateUserRequestBody request)
    {
        _authProvider.EnsureAuthenticated();
        
        var requestMessage = new HttpRequestMessage(HttpMethod.Post, "/admin/create");
        requestMessage.Content = JsonContent.Create(request);
        
        var result = await _httpClient.SendAsync(requestMessage);
        result.EnsureSuccessStatusCode();
    }

    public async Task DestroyUserAsync(DestroyUserRequestBody request)
    {
        _authProvider.EnsureAuthenticated();
        
        var requestMessage = new HttpRequestMessage(HttpMethod.Post, "/admin/destroy");
        requestMessage.Content = JsonContent.Create(request);
        
        var result = await _httpClient.SendAsync(requestMessage);
        result.EnsureSuccessStatusCode();
    }
}
