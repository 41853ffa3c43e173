using Evlatia.Charon.Client.Authentication;
using Evlatia.Charon.Client.DependencyInjection.Contracts.Services;
using Evlatia.Charon.Client.DependencyInjection.Models;
using Pnyx.Core.Configuration;

namespace Pnyx.Tests.App;

/// <summary>Settings kept in memory (the real service writes under the user's config folder).</summary>
internal sealed class InMemorySettings : IAppSettingsService
{
    public AppSettings Current { get; private set; } = new();
    public int Saves { get; private set; }

    public void Save(AppSettings settings)
    {
        Current = settings;
        Saves++;
    }
}

/// <summary>A connection whose state the test sets; it records connects and disconnects.</summary>
internal sealed class FakeConnection : IConnectionService
{
    public List<string> Calls { get; } = [];
    public ConnectionState State { get; private set; }
    public bool IsReady => State == ConnectionState.Connected;
    public Principal? Principal => null;

    public event Action<ConnectionState>? ConnectionStateChanged;
    public event Action<bool>? IsReadyChanged;

    public void Set(ConnectionState state)
    {
        State = state;
        ConnectionStateChanged?.Invoke(state);
        IsReadyChanged?.Invoke(IsReady);
    }

    public Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        Calls.Add("connect");
        Set(ConnectionState.Connected);
        return Task.CompletedTask;
    }

    public Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        Calls.Add("disconnect");
        Set(ConnectionState.Disconnected);
        return Task.CompletedTask;
    }
}
