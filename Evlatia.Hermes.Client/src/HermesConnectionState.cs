/*
 * States of a HermesClient, stored as an int and changed atomically.
 */
namespace Evlatia.Hermes.Client;

public enum HermesConnectionState
{
    Disconnected,
    Connecting,
    Connected,
    Reconnecting
}
