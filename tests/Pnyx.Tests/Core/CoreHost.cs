using System.Text;
using Evlatia.Charon.Client;
using Evlatia.Charon.Client.Authentication.SymeRen;
using Evlatia.Charon.Client.DependencyInjection;
using Evlatia.Charon.Client.DependencyInjection.Contracts.Services;
using Evlatia.Charon.Client.Serialization;
using Evlatia.Hermes.Client;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Pnyx.Core;
using Pnyx.Core.Configuration;
using Xunit;

namespace Pnyx.Tests.Core;

/// <summary>
/// The program's services (AddEvlatiaServices, AddEvlatiaSymeRen, AddPnyxCore), optionally with the
/// sign-in and Charon stand-ins started in-process on free loopback ports.
/// </summary>
internal sealed class CoreHost : IAsyncDisposable
{
    private static readonly string[] Quiet = ["--Logging:LogLevel:Default", "Warning"];

    private readonly List<WebApplication> _servers = [];
    private readonly List<ClientWsClient> _others = [];

    public ServiceProvider Services { get; } = new ServiceCollection()
        .AddEvlatiaServices().AddEvlatiaSymeRen().AddPnyxCore().BuildServiceProvider();

    public string CharonUrl { get; private set; } = "";

    public static CancellationToken Ct => TestContext.Current.CancellationToken;

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>Starts the stand-ins; the sign-in one knows the key at ~/.ssh/diocane.pub as user1.</summary>
    public static async Task<CoreHost> StartAsync()
    {
        var host = new CoreHost();
        var key = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ssh", "diocane.pub");
        var issuer = await host.StartAsync(SymerenServer.SignInService.Build(["--urls", "http://127.0.0.1:0", "--key", key, "--name", "user1", .. Quiet]));
        host.CharonUrl = await host.StartAsync(CharonServer.Program.Build(["--urls", "http://127.0.0.1:0", "--issuer", issuer, .. Quiet]));
        return host;
    }

    /// <summary>Connects the way the program does: server URL from the settings, then ConnectAsync.</summary>
    public async Task ConnectAsync()
    {
        Get<IConnectionConfigService>().ApplySettings(new AppSettings { ServerUrl = CharonUrl });
        await Get<IConnectionService>().ConnectAsync(Ct);
    }

    /// <summary>
    /// Another user on the Charon stand-in, which reads a token's sub without checking its signature.
    /// </summary>
    public async Task<ClientWsClient> ConnectOtherAsync(string sub)
    {
        static string Part(string json) => Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var exp = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds();
        var client = new ClientWsClient(new HermesClientOptions
        {
            BaseUri = new Uri(CharonUrl),
            WebSocketPath = "/socket/board",
            AccessToken = $"{Part("""{"alg":"none","typ":"JWT"}""")}.{Part($$"""{"sub":"{{sub}}","name":"{{sub}}","exp":{{exp}}}""")}.",
        }, new HermesJsonSerializer());
        _others.Add(client);
        await client.ConnectAsync(Ct);
        await client.GetCurrentUserAsync(Ct); // the server has taken the user in
        return client;
    }

    private async Task<string> StartAsync(WebApplication app)
    {
        _servers.Add(app);
        await app.StartAsync(Ct);
        return app.Urls.First();
    }

    public async ValueTask DisposeAsync()
    {
        if (_servers.Count > 0)
            await Get<IConnectionService>().DisconnectAsync();
        foreach (var other in _others)
            await other.DisposeAsync();
        await Services.DisposeAsync();
        foreach (var server in _servers)
            await server.DisposeAsync();
    }
}
