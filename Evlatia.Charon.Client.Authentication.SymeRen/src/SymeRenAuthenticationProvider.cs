using System.IdentityModel.Tokens.Jwt;
using Symeren.Client;
using Symeren.Client.Models;

namespace Evlatia.Charon.Client.Authentication.SymeRen;

/// <summary>
/// Authentication provider implementing the SymeRen authentication protocol.
/// </summary>
internal sealed class SymeRenAuthenticationProvider : IAuthenticationProvider
{
    private readonly SymeRenClient _client;

    /// <inheritdoc />
    public event EventHandler<Principal>? OnRefresh;

    /// <summary>
    /// Creates the provider and forwards token renewals as refreshed principals.
    /// </summary>
    /// <param name="issuer">The authentication server url.</param>
    internal SymeRenAuthenticationProvider(string issuer)
    {
        _client = new(ServerConfiguration.FromString(issuer));
        // Every renewal is converted with the same rules as sign-in. A token without exp makes
        // ToPrincipal throw inside the client's event raise.
        _client.CodeAuthenticationChanged += (_, code) => OnRefresh?.Invoke(this, ToPrincipal(code));
    }

    /// <inheritdoc />
    public async Task<Principal> AuthenticateAsync()
    {
        CodeResult code = await _client.AuthenticateAsync();
        return ToPrincipal(code);
    }

    private static Principal ToPrincipal(CodeResult code) => new(code.User.Id, ExtractExpiration(code.Jwt), code.Jwt);

    private static DateTime ExtractExpiration(string jwt)
    {
        JwtSecurityToken token = new JwtSecurityTokenHandler().ReadJwtToken(jwt);
        // ReadJwtToken only parses the token and does not check its signature. ValidTo is
        // DateTime.MinValue when the exp claim is absent, so a missing expiry is rejected here.
        if (token.ValidTo == DateTime.MinValue)
            throw new InvalidOperationException("JWT does not contain an exp claim.");
        // ValidTo is computed from the exp seconds in UTC. Marking the Kind as Utc stops later
        // comparisons from treating it as local time.
        return DateTime.SpecifyKind(token.ValidTo, DateTimeKind.Utc);
    }
}
