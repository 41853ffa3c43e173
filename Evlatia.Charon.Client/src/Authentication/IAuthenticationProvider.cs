namespace Evlatia.Charon.Client.Authentication;

/// <summary>
/// Signs in against one issuer and reports each renewed principal through OnRefresh.
/// </summary>
public interface IAuthenticationProvider
{
    event EventHandler<Principal>? OnRefresh;

    Task<Principal> AuthenticateAsync();
}
