namespace Evlatia.Charon.Client.Authentication;

/// <summary>
/// Tells whether it can sign in against an issuer and creates the provider that does.
/// </summary>
public interface IAuthenticationResolver
{
    /// <summary>
    /// Stored in the resolver cache, so it must stay the same across runs.
    /// </summary>
    string Name { get; }

    Task<bool> CanHandleAsync(string issuer, CancellationToken cancellationToken = default);

    IAuthenticationProvider CreateProvider(string issuer);
}
