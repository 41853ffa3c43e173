using System.Text.Json;
using Symeren.Client;

namespace Evlatia.Charon.Client.Authentication.SymeRen;

/// <summary>
/// SymeRen-based implementation of <see cref="IAuthenticationResolver"/>.
/// </summary>
public sealed class SymeRenResolver : IAuthenticationResolver
{
    /// <inheritdoc />
    public string Name => "symeren";

    /// <inheritdoc />
    public async Task<bool> CanHandleAsync(string issuer, CancellationToken cancellationToken = default)
    {
        // Any failure, such as a bad issuer URL, a network error or a non-JSON discovery document,
        // means the resolver does not handle this issuer.
        try
        {
            SymeRenClient client = new(ServerConfiguration.FromString(issuer));
            string json = await client.WellKnownApi.GetOpenIdConnectAsync();
            using JsonDocument doc = JsonDocument.Parse(json);
            JsonElement root = doc.RootElement;
            // A "symeren" marker that is not a JSON boolean makes GetBoolean throw, which also
            // yields false.
            return root.TryGetProperty("symeren", out JsonElement marker) && marker.GetBoolean();
        }
        catch
        {
            return false;
        }
    }

    /// <inheritdoc />
    public IAuthenticationProvider CreateProvider(string issuer) =>
        new SymeRenAuthenticationProvider(issuer);
}
