/*
 * Tracks one connection state and one readiness flag for all injected services and raises each
 * change once, because SetState and SetReady do nothing when the value is unchanged. ConnectAsync
 * moves the state through Connecting to Connected. DisconnectAsync moves it through Disconnecting
 * to Disconnected. In between, OnSocketStateChanged is the only path that follows the client's own
 * state events. Readiness is true only while every service holds the current client, so each path
 * that drops it also resets the services.
 */
using Evlatia.Charon.Client.Authentication;
using Evlatia.Charon.Client.DependencyInjection.Contracts;
using Evlatia.Charon.Client.DependencyInjection.Contracts.Services;
using Evlatia.Charon.Client.DependencyInjection.Models;
using Evlatia.Hermes.Client;

namespace Evlatia.Charon.Client.DependencyInjection.Services;

/// <summary>
/// Connects the shared client, then initializes every registered service in registration order;
/// after the socket reconnects by itself, the services are reset and initialized again.
/// </summary>
internal sealed class ConnectionService : IConnectionService
{
    private readonly IAuthenticatedClientWsClientProvider _clientProvider;
    /// <summary>
    /// Enumerated afresh by every initialize and reset pass, so each service it yields takes part
    /// in every connect and reconnect cycle.
    /// </summary>
    private readonly IEnumerable<IEvlatiaService> _services;
    /// <summary>
    /// Last client handed out by the provider. The StateChanged handler is attached only when the
    /// provider returns a different instance, so repeated ConnectAsync calls on the same client do
    /// not subscribe twice.
    /// </summary>
    private ClientWsClient? _client;

    public ConnectionState State { get; private set; } = ConnectionState.Disconnected;
    public bool IsReady { get; private set; }
    /// <summary>
    /// Read through the provider on every access rather than cached here.
    /// </summary>
    public Principal? Principal => _clientProvider.CurrentPrincipal;

    public event Action<ConnectionState>? ConnectionStateChanged;
    public event Action<bool>? IsReadyChanged;

    public ConnectionService(IAuthenticatedClientWsClientProvider clientProvider, IEnumerable<IEvlatiaService> services)
    {
        _clientProvider = clientProvider;
        _services = services;
    }

    public async Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        SetState(ConnectionState.Connecting);
        try
        {
            var client = await _clientProvider.GetClientAsync();
            if (!ReferenceEquals(client, _client))
            {
                _client = client;
                client.StateChanged += OnSocketStateChanged;
            }

            await client.ConnectAsync(cancellationToken);
            // Services are initialized only after the socket connect completes, because each
            // InitializeAsync immediately uses the client to load its starting data.
            await InitializeServicesAsync(client, cancellationToken);
        }
        catch
        {
            // A failure in the connect or in any service's initialization resets every service,
            // including ones that had already finished, so none keeps a half-set client; the
            // exception is then rethrown unchanged.
            ResetServices();
            SetState(ConnectionState.Disconnected);
            throw;
        }

        // Connected and ready are raised only after every service has initialized, so an
        // IsReadyChanged(true) subscriber can call services without hitting their disconnected
        // check.
        SetState(ConnectionState.Connected);
        SetReady(true);
    }

    public async Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        SetState(ConnectionState.Disconnecting);
        // Readiness drops and services reset before the socket closes. The socket's own
        // Disconnected event then finds State Disconnecting, which matches none of
        // OnSocketStateChanged's branches.
        SetReady(false);
        ResetServices();
        if (_client is not null)
            await _client.DisconnectAsync(cancellationToken);
        SetState(ConnectionState.Disconnected);
    }

    private async Task InitializeServicesAsync(ClientWsClient client, CancellationToken cancellationToken)
    {
        foreach (var service in _services)
            await service.InitializeAsync(client, cancellationToken);
    }

    private void ResetServices()
    {
        foreach (var service in _services)
            service.Reset();
    }

    /// <summary>
    /// Only changes the socket makes by itself are followed here; ConnectAsync and DisconnectAsync
    /// set their own states.
    /// </summary>
    private void OnSocketStateChanged(HermesConnectionState socketState)
    {
        // Only taken from Connected; a Reconnecting event that arrives while the state is
        // Connecting or Disconnecting falls through every branch.
        if (socketState == HermesConnectionState.Reconnecting && State == ConnectionState.Connected)
        {
            SetReady(false);
            ResetServices();
            SetState(ConnectionState.Reconnecting);
        }
        else if (socketState == HermesConnectionState.Connected && State == ConnectionState.Reconnecting)
        {
            // Runs off the socket's receive loop, which must keep reading the replies the
            // initialization waits for.
            _ = Task.Run(ReinitializeAsync);
        }
        else if (socketState == HermesConnectionState.Disconnected
                 && State is ConnectionState.Connected or ConnectionState.Reconnecting)
        {
            SetReady(false);
            ResetServices();
            SetState(ConnectionState.Disconnected);
        }
    }

    private async Task ReinitializeAsync()
    {
        try
        {
            // _client is set here, because this only runs after a state event from a client that
            // ConnectAsync stored. No token is passed, since no caller awaits this background run.
            await InitializeServicesAsync(_client!, CancellationToken.None);
            SetState(ConnectionState.Connected);
            SetReady(true);
        }
        catch
        {
            // The socket is already gone again; its next state change decides what follows.
            ResetServices();
        }
    }

    private void SetState(ConnectionState state)
    {
        // The guard keeps repeated calls with the same value from raising the event again.
        if (State == state)
            return;
        State = state;
        ConnectionStateChanged?.Invoke(state);
    }

    private void SetReady(bool ready)
    {
        if (IsReady == ready)
            return;
        IsReady = ready;
        IsReadyChanged?.Invoke(ready);
    }
}
