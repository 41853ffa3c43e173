using Evlatia.Charon.Client;
using Evlatia.Charon.Client.DependencyInjection.Contracts.Services;
using Microsoft.Extensions.DependencyInjection;
using Pnyx.Core.Configuration;
using Pnyx.Tests.Core;
using Xunit;

namespace Pnyx.Tests.Channels;

/// <summary>
/// The program's composition (AppServices.Build), signed in as user1 to the stand-ins that CoreHost
/// starts in-process; other users are raw clients. Used from [AvaloniaFact] tests, whose awaits run
/// on the UI thread, so the view models' posted updates run while a test waits.
/// </summary>
internal sealed class AppHost : IAsyncDisposable
{
    private readonly CoreHost _servers;

    private AppHost(CoreHost servers)
    {
        _servers = servers;
    }

    public ServiceProvider Services { get; } = AppServices.Build();

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>Starts the stand-ins, connects the given users first (the first is the owner), then user1.</summary>
    public static async Task<(AppHost Host, ClientWsClient[] Others)> StartAsync(params string[] usersBefore)
    {
        var host = new AppHost(await CoreHost.StartAsync());
        var others = new List<ClientWsClient>();
        foreach (string sub in usersBefore)
        {
            others.Add(await host.ConnectOtherAsync(sub));
        }

        host.Get<IConnectionConfigService>().ApplySettings(new AppSettings { ServerUrl = host._servers.CharonUrl });
        await host.Get<IConnectionService>().ConnectAsync(TestContext.Current.CancellationToken);
        return (host, [.. others]);
    }

    public Task<ClientWsClient> ConnectOtherAsync(string sub) => _servers.ConnectOtherAsync(sub);

    public string MySub => Get<IUserService>().CurrentUser.Sub.Sub;

    public static async Task WaitUntilAsync(Func<bool> condition)
    {
        for (var waited = TimeSpan.Zero; !condition(); waited += TimeSpan.FromMilliseconds(20))
        {
            Assert.True(waited < TimeSpan.FromSeconds(10), "Timed out waiting for the condition.");
            await Task.Delay(20, TestContext.Current.CancellationToken);
        }
    }

    public async ValueTask DisposeAsync()
    {
        await Get<IConnectionService>().DisconnectAsync();
        await Services.DisposeAsync();
        await _servers.DisposeAsync();
    }
}
