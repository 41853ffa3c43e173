/*
 * Signs in to the server by a challenge–response exchange. The device key's fingerprint is posted
 * to get a challenge, the decoded challenge is signed and posted back, and the returned JWT
 * becomes the shared HttpClient's bearer header. A one-shot timer then refreshes the token shortly
 * before its exp claim and falls back to a full challenge sign-in when the refresh fails. Each new
 * token raises CodeAuthenticationChanged.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Net.Http.Json;
using Symeren.Client.Models;
using Symeren.Client.Helpers;
using Symeren.Cryptography;

namespace Symeren.Client;

public sealed class SymeRenProviderException(string message) : Exception(message);

internal sealed class SymeRenProvider
{
    private readonly HttpClient _httpClient;
    private const string LogPrefix = "[SymeRenProvider]";

    /// <summary>
    /// Taken from CryptoHelper on the first sign-in and reused afterwards, so every
    /// re-authentication uses the same fingerprint and signing key.
    /// </summary>
    private CryptoProvider? _cryptoProvider;

    /// <summary>
    /// Holds the latest sign-in or refresh result. It is never cleared, so it stays null only until
    /// the first successful sign-in.
    /// </summary>
    private CodeResult? _code;
    /// <summary>
    /// At most one timer is live at a time, because ScheduleRefresh disposes the previous one
    /// before creating the next.
    /// </summary>
    private Timer? _refreshTimer;
    
    public SymeRenProvider(HttpClient client)
    {
        _httpClient = client;
    }
    
    public event EventHandler<CodeResult>? CodeAuthenticationChanged;

    public bool IsAuthenticated => _code != null;

    public string? Token => _code?.Jwt;
    
    public async Task<CodeResult> AuthenticateAsync()
    {
        _cryptoProvider ??= CryptoHelper.CryptoProvider;   

        var codeChallange = await GetChallengeAsync(new CodeChallangeRequest(_cryptoProvider.Fingerprint));
        // The challenge message arrives base64-encoded and its raw bytes are signed. The solve
        // request echoes the nonce and the original message alongside the base64 signature.
        var sign = _cryptoProvider.Sign(Convert.FromBase64String(codeChallange.Message));
        
        _code = await SolveChallengeAsync(new CodeChallengeResult(_cryptoProvider.Fingerprint, codeChallange.Nonce, Convert.ToBase64String(sign), codeChallange.Message));
        AuthenticateClient(_code);
        ScheduleRefresh(_code.Jwt);
        
        return _code;
    }

    /// <summary>
    /// Only checks that a result exists; an expired token still counts as authenticated.
    /// </summary>
    public void EnsureAuthenticated()
    {
        if (!IsAuthenticated)
        {
            throw new SymeRenProviderException("Not authenticated");
        }
    }
    
    private async Task<CodeChallenge> GetChallengeAsync(CodeChallangeRequest request)
    {
        var message = new HttpRequestMessage(HttpMethod.Post, "auth/challenge")
        {
            Content = JsonContent.Create(request)
        };
        var response = await _httpClient.SendAsync(message);
        
        response.EnsureSuccessStatusCode();
        // A non-success status throws before deserialization, and a literal JSON null body ends in
        // the exception below.
        return System.Text.Json.JsonSerializer.Deserialize<CodeChallenge>(await response.Content.ReadAsStringAsync()) ??
            throw new Exception("Challenge not found");
    }
    
    private async Task<CodeResult> SolveChallengeAsync(CodeChallengeResult request)
    {
        var message = new HttpRequestMessage(HttpMethod.Post, "auth/solve")
        {
            Content = JsonContent.Create(request)
        };
        var response = await _httpClient.SendAsync(message);
        
        response.EnsureSuccessStatusCode();
        return System.Text.Json.JsonSerializer.Deserialize<CodeResult>(await response.Content.ReadAsStringAsync()) ??
        throw new Exception("CodeResult not found");
    }
    
    private async Task<CodeResult> RefreshAsync()
    {
        // The request has no body, so the only credential it sends is the Authorization default
        // header from the last AuthenticateClient call.
        var message = new HttpRequestMessage(HttpMethod.Get, "auth/refresh");
        var response = await _httpClient.SendAsync(message);
        
        response.EnsureSuccessStatusCode();
        return System.Text.Json.JsonSerializer.Deserialize<CodeResult>(await response.Content.ReadAsStringAsync()) ??
        throw new Exception("User not found");
    }
    
    private void AuthenticateClient(CodeResult code)
    {
        // Removing first makes each call leave exactly one bearer value on the shared client.
        if (_httpClient.DefaultRequestHeaders.Contains("Authorization"))
            _httpClient.DefaultRequestHeaders.Remove("Authorization");
        
        _httpClient.DefaultRequestHeaders.Add("Authorization", $"Bearer {code.Jwt}");
        // Raised after the header is replaced, so handlers already see requests going out with the
        // new token.
        CodeAuthenticationChanged?.Invoke(this, code);
    }
    
    private void ScheduleRefresh(string jwt)
    {
        _refreshTimer?.Dispose();

        var expiry = GetJwtExpiry(jwt);

        // refresh 60 sec before expiration
        var refreshIn = expiry - DateTimeOffset.UtcNow - TimeSpan.FromSeconds(60);

        // A token expiring in 15 minutes gives a 14-minute delay; one with less than 60 seconds
        // left, or already expired, is clamped to zero and refreshes immediately.
        if (refreshIn < TimeSpan.Zero)
            refreshIn = TimeSpan.Zero;

        // The timer fires once; each successful refresh or re-authentication replaces it via
        // ScheduleRefresh, and when both fail it is set to fire again in a few seconds.
        _refreshTimer = new Timer(
            state => { _ = RefreshTokenAsync(); },
            null,
            refreshIn,
            Timeout.InfiniteTimeSpan
        );
    }
    
    private async Task RefreshTokenAsync()
    {
        if (_code == null) return;

        try
        {
            // _code is replaced only after RefreshAsync returns, so a failed refresh leaves the
            // old token and header in place for the fallback.
            _code = await RefreshAsync();
            AuthenticateClient(_code);
            ScheduleRefresh(_code.Jwt);
        }
        catch (Exception)
        {
            // Any failure of the refresh, including a non-success status or an empty body, falls
            // back to a full challenge sign-in with the device key; when that fails too, for
            // example while the server is unreachable, both are tried again shortly.
            try
            {
                // On success this sets the header and schedules a new timer itself.
                await AuthenticateAsync();
            }
            catch (Exception)
            {
                // Rearms the one-shot timer for 5 seconds, and the next firing again tries a
                // refresh first.
                _refreshTimer?.Change(TimeSpan.FromSeconds(5), Timeout.InfiniteTimeSpan);
            }
        }
    }

    private static DateTimeOffset GetJwtExpiry(string jwt)
    {
        var handler = new JwtSecurityTokenHandler();
        // ReadJwtToken only parses the token and does not validate its signature or lifetime; exp
        // is in seconds since the Unix epoch.
        var token = handler.ReadJwtToken(jwt);

        var expUnix = token.Payload.Expiration;

        if (expUnix == null)
            throw new SymeRenProviderException("JWT does not contain an exp claim");

        return DateTimeOffset.FromUnixTimeSeconds(expUnix.Value);
    }
}
