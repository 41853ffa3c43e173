namespace Evlatia.Charon.Client.Authentication;

/// <summary>
/// No registered resolver can sign in against the server's issuer.
/// </summary>
public sealed class UnresolvableIssuerException(string issuer)
    : Exception($"No authentication resolver can handle the issuer '{issuer}'.")
{
    public string Issuer { get; } = issuer;
}
