using Evlatia.Hermes.Client.Reconnection;

namespace Evlatia.Hermes.Client;

/// <summary>
/// Where and how a <see cref="Services.HermesClient"/> connects.
/// </summary>
public sealed class HermesClientOptions
{
    /// <summary>
    /// Sent as <c>Authorization: Bearer</c> on each (re)connect; read anew every time.
    /// </summary>
    public string? AccessToken { get; set; }

    /// <summary>
    /// Whether a dropped socket is opened again by <see cref="ReconnectionPolicy"/>.
    /// </summary>
    public bool AutoReconnect { get; set; }

    /// <summary>
    /// The server's address; http becomes ws and https wss.
    /// </summary>
    public Uri BaseUri { get; set; } = new("http://localhost/");

    /// <summary>
    /// The socket's path under <see cref="BaseUri"/>.
    /// </summary>
    public string WebSocketPath { get; set; } = "/";

    public ReconnectionPolicy ReconnectionPolicy { get; set; } = new();

    /// <summary>
    /// How long a call waits for its reply before it throws <see cref="TimeoutException"/>.
    /// </summary>
    public TimeSpan RequestTimeout { get; set; } = TimeSpan.FromSeconds(10);
}
