using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using Evlatia.Charon.Client;
using Evlatia.Charon.Client.Serialization;
using Evlatia.Hermes.Client;
using Evlatia.Hermes.Client.Reconnection;
using Microsoft.AspNetCore.Builder;
using Microsoft.IdentityModel.Tokens;
using Xunit;

namespace Pnyx.Tests.Charon;

/// <summary>
/// The Charon stand-in (stubs/CharonServer) on a free loopback port, naming the given sign-in issuer;
/// disposing stops it and every client made from it.
/// </summary>
public sealed class CharonHost(WebApplication app) : IAsyncDisposable
{
    private readonly List<ClientWsClient> _clients = [];

    public Uri Url => new(app.Urls.First());

    public static async Task<CharonHost> StartAsync(string issuer = "http://127.0.0.1:9", string url = "http://127.0.0.1:0")
    {
        var app = CharonServer.Program.Build(["--urls", url, "--issuer", issuer, "--Logging:LogLevel:Default", "Warning"]);
        await app.StartAsync(TestContext.Current.CancellationToken);
        return new CharonHost(app);
    }

    /// <summary>A connected client for the given token.</summary>
    public async Task<ClientWsClient> ConnectAsync(string token)
    {
        var client = new ClientWsClient(new HermesClientOptions
        {
            AccessToken = token,
            AutoReconnect = true,
            BaseUri = Url,
            WebSocketPath = "/socket/board",
            ReconnectionPolicy = new ReconnectionPolicy(TimeSpan.FromMilliseconds(100)),
            RequestTimeout = TimeSpan.FromSeconds(5),
        }, new HermesJsonSerializer());
        await client.ConnectAsync(TestContext.Current.CancellationToken);
        _clients.Add(client);
        return client;
    }

    /// <summary>
    /// A token for a second user; the stand-in reads its claims without checking the signature.
    /// </summary>
    public static string TokenFor(string sub, string name) =>
        new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken(
            claims: [new Claim("sub", sub), new Claim("name", name)],
            expires: DateTime.UtcNow.AddHours(1),
            signingCredentials: new SigningCredentials(
                new SymmetricSecurityKey(new byte[32]), SecurityAlgorithms.HmacSha256)));

    public async ValueTask DisposeAsync()
    {
        foreach (var client in _clients)
            await client.DisposeAsync();
        await app.StopAsync();
        await app.DisposeAsync();
    }
}

/// <summary>
/// The values an event hands over, in order; WaitAsync takes the next one.
/// </summary>
public sealed class Next<T>
{
    private readonly System.Threading.Channels.Channel<T> _values = System.Threading.Channels.Channel.CreateUnbounded<T>();

    public void Set(T value) => _values.Writer.TryWrite(value);

    public async Task<T> WaitAsync() =>
        await _values.Reader.ReadAsync(TestContext.Current.CancellationToken).AsTask().WaitAsync(TimeSpan.FromSeconds(5));
}
