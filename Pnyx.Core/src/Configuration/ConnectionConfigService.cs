using Evlatia.Charon.Client.DependencyInjection.Configuration;

namespace Pnyx.Core.Configuration;

/// <summary>
/// Writes the server URL of the settings into the shared client options, so the next connect
/// goes to that server.
/// </summary>
internal sealed class ConnectionConfigService : IConnectionConfigService
{
    private readonly EvlatiaClientConfiguration _configuration;

    public ConnectionConfigService(EvlatiaClientConfiguration configuration)
    {
        _configuration = configuration;
    }

    /// <summary>
    /// An empty URL, or one that is not an absolute http/https address, leaves the current one.
    /// </summary>
    public void ApplySettings(AppSettings settings)
    {
        if (Uri.TryCreate(settings.ServerUrl?.Trim(), UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
        {
            _configuration.ClientOptions.BaseUri = uri;
        }
    }
}
