/*
 * Exercises HermesClient against a small ASP.NET Core WebSocket server running in the same
 * process. Covered: replies matched to calls by id, notifications routed to their handler, error
 * replies, request timeouts, and reconnection after a dropped socket. TestClient is a minimal
 * subclass with one call, test.call, and one notification, test.note. TestServer picks each reply
 * from the call's string argument and records the Authorization header of every socket it accepts.
 * Each test starts its own server on a free port; await using disposes the client first, then the
 * server.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text.Json;
using Evlatia.Hermes.Client;
using Evlatia.Hermes.Client.Services;
using Evlatia.Hermes.Core;
using Evlatia.Hermes.Core.Attributes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Xunit;

namespace Pnyx.Tests.Hermes;

public sealed class HermesClientTests
{
    /// <summary>
    /// Web defaults are shared by client and server, so frame fields such as id, params and result
    /// use the same names on both sides.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private sealed class TestClient(HermesClientOptions options) : HermesClient(options, Json)
    {
        [HermesMethod("test.call")]
        public Task<string> CallAsync(string arg) => InvokeAsync<string>(MethodName(), arg, CancellationToken.None);

        /// <summary>
        /// Registers the handler for notification frames whose method is test.note.
        /// </summary>
        public void OnNote(Action<string> handler) => On("test.note", handler);
    }

    /// <summary>
    /// A 50 ms reconnect delay keeps the reconnection test quick; timeoutSeconds lets one test
    /// shrink the request timeout.
    /// </summary>
    private static HermesClientOptions Options(TestServer server, double timeoutSeconds = 5) => new()
    {
        BaseUri = server.BaseUri,
        WebSocketPath = "/socket",
        AccessToken = "token-1",
        RequestTimeout = TimeSpan.FromSeconds(timeoutSeconds),
        ReconnectionPolicy = new(TimeSpan.FromMilliseconds(50))
    };

    [Fact]
    public async Task Call_GetsItsReplyById_AndNotificationReachesItsHandler()
    {
        await using var server = await TestServer.StartAsync();
        await using var client = new TestClient(Options(server));
        var note = new TaskCompletionSource<string>();
        client.OnNote(n => note.TrySetResult(n));
        await client.ConnectAsync(TestContext.Current.CancellationToken);

        // The server holds hold:first until it has answered the next call, so this reply arrives
        // after the reply to second; the client must match replies by id, not by order.
        var held = client.CallAsync("hold:first"); // answered only after the next call's reply
        Assert.Equal("second", await client.CallAsync("second"));
        Assert.Equal("hold:first", await held);
        // The server sends test.note before each echoed reply, and held calls get no note, so the
        // note carries second.
        Assert.Equal("second", await note.Task.WaitAsync(TimeSpan.FromSeconds(5), TestContext.Current.CancellationToken));
    }

    [Fact]
    public async Task ErrorReply_ThrowsHermesExceptionWithTheServersCodeAndMessage()
    {
        await using var server = await TestServer.StartAsync();
        await using var client = new TestClient(Options(server));
        await client.ConnectAsync(TestContext.Current.CancellationToken);

        var error = await Assert.ThrowsAsync<HermesException>(() => client.CallAsync("fail"));
        // Both values come from the error object the server sends for fail.
        Assert.Equal(403, error.Code);
        Assert.Equal("denied", error.Message);
    }

    [Fact]
    public async Task NoReplyWithinRequestTimeout_ThrowsTimeoutException()
    {
        await using var server = await TestServer.StartAsync();
        // A 0.2 s timeout; hold:never is never released because no further call follows.
        await using var client = new TestClient(Options(server, timeoutSeconds: 0.2));
        await client.ConnectAsync(TestContext.Current.CancellationToken);

        await Assert.ThrowsAsync<TimeoutException>(() => client.CallAsync("hold:never"));
    }

    [Fact]
    public async Task DroppedSocket_UnderAutoReconnect_ReconnectsWithTheCurrentToken()
    {
        await using var server = await TestServer.StartAsync();
        var options = Options(server);
        // The client keeps this options object, so changing AccessToken after connecting is what
        // the reconnect must pick up.
        options.AutoReconnect = true;
        await using var client = new TestClient(options);
        var states = new ConcurrentQueue<HermesConnectionState>();
        var reconnected = new TaskCompletionSource();
        client.StateChanged += state =>
        {
            states.Enqueue(state);
            // Completes only on a Connected that follows a Reconnecting, so the first connect does
            // not count.
            if (state == HermesConnectionState.Connected && states.Contains(HermesConnectionState.Reconnecting))
                reconnected.TrySetResult();
        };
        await client.ConnectAsync(TestContext.Current.CancellationToken);
        options.AccessToken = "token-2";

        // The server aborts the connection on drop, so the pending call fails with
        // WebSocketException rather than timing out.
        await Assert.ThrowsAsync<WebSocketException>(() => client.CallAsync("drop"));
        await reconnected.Task.WaitAsync(TimeSpan.FromSeconds(5), TestContext.Current.CancellationToken);

        Assert.Equal("again", await client.CallAsync("again"));
        // Exactly one reconnect cycle is expected; a ConcurrentQueue is used because StateChanged
        // may fire on other threads.
        Assert.Equal(
            [HermesConnectionState.Connecting, HermesConnectionState.Connected, HermesConnectionState.Reconnecting, HermesConnectionState.Connected],
            states.ToArray());
        // One Authorization header per accepted socket: token-1 on the first connect, token-2 on
        // the reconnect.
        Assert.Equal(["Bearer token-1", "Bearer token-2"], server.Tokens.ToArray());
    }

    /// <summary>
    /// An in-process Hermes peer for "test.call": "hold:*" gets no reply until the next answered call,
    /// "fail" an error reply, "drop" an aborted socket, anything else a "test.note" notification and its echo.
    /// </summary>
    private sealed class TestServer : IAsyncDisposable
    {
        private readonly WebApplication _app;

        private TestServer(WebApplication app) => _app = app;

        /// <summary>
        /// A thread-safe queue, because each socket is served in its own request.
        /// </summary>
        public ConcurrentQueue<string> Tokens { get; } = new();

        public Uri BaseUri => new(_app.Urls.First());

        public static async Task<TestServer> StartAsync()
        {
            // Port 0 picks a free port; BaseUri reads the bound address from Urls after
            // StartAsync.
            var builder = WebApplication.CreateSlimBuilder();
            builder.WebHost.UseUrls("http://127.0.0.1:0");
            builder.Logging.ClearProviders();
            var app = builder.Build();
            var server = new TestServer(app);
            // UseWebSockets must come before the /socket mapping, or requests there could not be
            // accepted as WebSockets.
            app.UseWebSockets();
            app.Map("/socket", server.ServeAsync);
            await app.StartAsync();
            return server;
        }

        private async Task ServeAsync(HttpContext context)
        {
            // Recorded before accepting, once per connection, so every reconnect adds an entry.
            Tokens.Enqueue(context.Request.Headers.Authorization.ToString());
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            // Held calls belong to this connection only and are never answered if the socket
            // closes.
            var held = new List<(long Id, string Arg)>();
            var buffer = new byte[8192];
            while (true)
            {
                var received = await socket.ReceiveAsync(buffer.AsMemory(), CancellationToken.None);
                // A close from the client is answered with our own close, which ends the handler.
                if (received.MessageType == WebSocketMessageType.Close)
                {
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                    return;
                }
                using var request = JsonDocument.Parse(buffer.AsMemory(0, received.Count));
                // Each request is read as an id and a single string params.
                var id = request.RootElement.GetProperty("id").GetInt64();
                var arg = request.RootElement.GetProperty("params").GetString()!;
                if (arg.StartsWith("hold:"))
                    held.Add((id, arg));
                else if (arg == "fail")
                    await SendAsync(socket, new { id, error = new { code = 403, message = "denied" } });
                else if (arg == "drop")
                {
                    // Abort drops the connection without a close handshake, which the client sees
                    // as a socket error.
                    context.Abort();
                    return;
                }
                else
                {
                    // Order per answered call: the notification, its reply, then every held call
                    // in arrival order; this is why a held reply always follows the next call's
                    // reply.
                    await SendAsync(socket, new { method = "test.note", @params = arg });
                    await SendAsync(socket, new { id, result = arg });
                    foreach (var call in held)
                        await SendAsync(socket, new { id = call.Id, result = call.Arg });
                    held.Clear();
                }
            }
        }

        /// <summary>
        /// Each frame goes out as one complete text message of serialized JSON.
        /// </summary>
        private static Task SendAsync(WebSocket socket, object frame) => socket.SendAsync(
            JsonSerializer.SerializeToUtf8Bytes(frame, Json), WebSocketMessageType.Text, true, CancellationToken.None);

        public async ValueTask DisposeAsync()
        {
            // Stops the host before disposing it.
            await _app.StopAsync();
            await _app.DisposeAsync();
        }
    }
}
