/*
 * Lists the connection states, including transitional Connecting, Disconnecting and Reconnecting.
 */
namespace Evlatia.Charon.Client.DependencyInjection.Models;

public enum ConnectionState
{
    Disconnected,
    Connecting,
    Connected,
    Disconnecting,
    Reconnecting
}
