using Evlatia.Hermes.Client;
using Evlatia.Hermes.Client.Reconnection;

namespace Evlatia.Charon.Client.DependencyInjection.Configuration;

/// <summary>
/// Configuration for registering the Charon client.
/// </summary>
public class EvlatiaClientConfiguration
{
    /// <summary>
    /// Options for the underlying Hermes WebSocket transport.
    /// </summary>
    public HermesClientOptions ClientOptions { get; set; } = new()
    {
        AccessToken = null,
        AutoReconnect = true,
        BaseUri = new Uri("https://board.example"),
        WebSocketPath = "/socket/board",
        ReconnectionPolicy = new ReconnectionPolicy(),
        RequestTimeout = TimeSpan.FromSeconds(10)
    };
}
