/*
 * Builds one HttpClient pointed at the configured host and hands it to the sign-in provider and
 * all four API objects. The provider sets the bearer header on that client after
 * AuthenticateAsync, so requests the APIs send through it carry the current token. Provider
 * notifications are re-raised here with this client as sender.
 */
using Symeren.Client.Contracts;
using Symeren.Client.Models;
using Symeren.Client.Apis;
using Symeren.Client.Helpers;

namespace Symeren.Client;

public sealed class SymeRenClient
{
    public event EventHandler<CodeResult>? CodeAuthenticationChanged;
    private readonly SymeRenProvider _authProvider;

    public string GetPublicKey => KeyProviderHelper.GetPublicKey().Content;

    /// <summary>
    /// Reads the JWT from the provider's latest sign-in or refresh result. The null-forgiving
    /// operator only silences the compiler, so the value is null until AuthenticateAsync has
    /// completed.
    /// </summary>
    public string GetToken => _authProvider.Token!;
    
    public IHealthApi HealthApi { get; }
    public IWellKnownApi WellKnownApi { get; }
    public IUserApi UserApi { get; }
    public IAdminApi AdminApi { get; }
    
    public SymeRenClient(ServerConfiguration serverConfiguration)
    {
        var httpClientWithUrl = new HttpClient();
        httpClientWithUrl.BaseAddress = new Uri(serverConfiguration.Host);
        
        _authProvider = new SymeRenProvider(httpClientWithUrl);
        _authProvider.CodeAuthenticationChanged += OnCodeAuthenticationChanged;

        HealthApi = new HealthApi(httpClientWithUrl);
        WellKnownApi = new WellKnownApi(httpClientWithUrl);
        UserApi = new UserApi(httpClientWithUrl, _authProvider);
        AdminApi = new AdminApi(httpClientWithUrl, _authProvider);
    }

    public async Task<CodeResult> AuthenticateAsync()
    {
        return await _authProvider.AuthenticateAsync();
    }
    
    /// <summary>
    /// The provider raises this on the first sign-in and on every timer-driven refresh, so handlers
    /// may run on a thread-pool thread.
    /// </summary>
    private void OnCodeAuthenticationChanged(object? sender, CodeResult codeResult)
    {
        CodeAuthenticationChanged?.Invoke(this, codeResult);
    }
}
