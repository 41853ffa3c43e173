/*
 * Public contract that returns the server's JWKS and OpenID configuration as raw strings.
 */
namespace Symeren.Client.Contracts;

public interface IWellKnownApi
{
    Task<string> GetJwksAsync();
    Task<string> GetOpenIdConnectAsync();
}
