/*
 * Runs one WebSocket that carries JSON calls, replies and notifications. ConnectAsync opens the
 * socket and starts RunAsync on the thread pool. RunAsync repeats ReceiveAsync, which joins
 * fragments into whole text messages for Dispatch; when the socket drops, it fails every pending
 * call and either reopens with the policy's delays or goes Disconnected. SendAsync stores a
 * completion source under a fresh id in _pending before sending, and Dispatch completes it when a
 * frame with that id arrives. DisconnectAsync cancels _stop, closes the socket and awaits the
 * loop. _state changes only through Interlocked, so State and StateChanged agree across threads.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Evlatia.Hermes.Core;
using Evlatia.Hermes.Core.Attributes;
using Evlatia.Hermes.Core.Protocol;

namespace Evlatia.Hermes.Client.Services;

/// <summary>
/// A Hermes socket client: sends requests and matches their replies by id, raises notifications by
/// method name, and reconnects by the options' policy while AutoReconnect is on.
/// </summary>
public class HermesClient : IAsyncDisposable
{
    private static readonly ConcurrentDictionary<(Type, string), string> MethodNames = new();
    /// <summary>
    /// Handed on when a reply has no result or a notification has no params, so readers see a JSON
    /// null rather than a missing element.
    /// </summary>
    private static readonly JsonElement JsonNull = JsonDocument.Parse("null").RootElement;

    private readonly JsonSerializerOptions _json;
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private readonly ConcurrentDictionary<long, TaskCompletionSource<JsonElement>> _pending = new();
    private readonly ConcurrentDictionary<string, Action<JsonElement>> _handlers = new();
    private volatile ClientWebSocket? _socket;
    private CancellationTokenSource? _stop;
    private Task? _loop;
    /// <summary>
    /// Incremented before use, so the first id is 1. It is not reset by reconnects, so a late reply
    /// never matches a newer call.
    /// </summary>
    private long _nextId;
    private int _state;

    public HermesClient(HermesClientOptions options, JsonSerializerOptions serializerOptions)
    {
        Options = options;
        _json = serializerOptions;
    }

    protected HermesClientOptions Options { get; }

    public HermesConnectionState State => (HermesConnectionState)Volatile.Read(ref _state);

    /// <summary>
    /// Raised on every change of <see cref="State"/>.
    /// </summary>
    public event Action<HermesConnectionState>? StateChanged;

    /// <summary>
    /// Opens the socket; throws if it can't. Does nothing unless disconnected.
    /// </summary>
    public async Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        // Only a caller that finds Disconnected goes on. A ConnectAsync made while connecting,
        // connected or reconnecting returns at once, without waiting or throwing.
        if (Interlocked.CompareExchange(ref _state, (int)HermesConnectionState.Connecting, (int)HermesConnectionState.Disconnected)
            != (int)HermesConnectionState.Disconnected)
            return;
        StateChanged?.Invoke(HermesConnectionState.Connecting);

        ClientWebSocket socket;
        try
        {
            socket = await OpenAsync(cancellationToken);
        }
        catch
        {
            SetState(HermesConnectionState.Disconnected);
            throw;
        }

        // When the loop ended on its own with AutoReconnect off, the old source and loop are still
        // set; they are replaced here.
        _stop?.Dispose();
        var stop = _stop = new CancellationTokenSource();
        SetState(HermesConnectionState.Connected);
        // The loop gets a local copy of the token, so a later ConnectAsync that replaces _stop
        // never touches this loop.
        _loop = Task.Run(() => RunAsync(socket, stop.Token), CancellationToken.None);
    }

    /// <summary>
    /// Closes the socket and stops reconnecting; pending calls fail.
    /// </summary>
    public async Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        // Clearing the fields first makes a repeated DisconnectAsync, or one before any connect,
        // return at once.
        var stop = _stop;
        var loop = _loop;
        if (stop is null || loop is null)
            return;
        _stop = null;
        _loop = null;
        // Cancelling before closing makes RunAsync return instead of reconnecting when it sees the
        // socket end. It also interrupts a reconnect delay.
        stop.Cancel();

        var socket = _socket;
        // A close frame is sent and the loop gets up to 2 seconds to see the server's answer. Any
        // failure of that falls through to Abort.
        if (socket?.State == WebSocketState.Open)
        {
            try
            {
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, cancellationToken);
                await loop.WaitAsync(TimeSpan.FromSeconds(2), cancellationToken);
            }
            catch (Exception e) when (e is WebSocketException or TimeoutException or ObjectDisposedException or OperationCanceledException)
            {
            }
        }
        // _socket is read again because the loop may have opened a new socket in the meantime.
        // Abort ends its pending receive, so the awaited loop returns.
        _socket?.Abort();
        await loop;
        stop.Dispose();
        _socket = null;
        FailPending();
        SetState(HermesConnectionState.Disconnected);
    }

    /// <summary>
    /// Sends a call and returns its reply's result.
    /// </summary>
    protected async Task<TResult> InvokeAsync<TResult>(string method, object? parameters, CancellationToken cancellationToken)
    {
        var result = await SendAsync(method, parameters, cancellationToken);
        return result.Deserialize<TResult>(_json)!;
    }

    /// <summary>
    /// Sends a call and waits for its reply.
    /// </summary>
    protected Task InvokeAsync(string method, object? parameters, CancellationToken cancellationToken)
        => SendAsync(method, parameters, cancellationToken);

    /// <summary>
    /// Calls <paramref name="handler"/> with the params of every notification named <paramref name="method"/>.
    /// </summary>
    protected void On<T>(string method, Action<T> handler)
    {
        Action<JsonElement> raise = element => handler(element.Deserialize<T>(_json)!);
        // A second handler for the same name is added to the first, and both run in registration
        // order.
        _handlers.AddOrUpdate(method, raise, (_, existing) => existing + raise);
    }

    /// <summary>
    /// The name that <see cref="HermesMethodAttribute"/> gives to this object's method <paramref name="member"/>.
    /// </summary>
    protected string MethodName([CallerMemberName] string member = "")
        => MethodNames.GetOrAdd((GetType(), member), static key =>
            key.Item1.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(m => m.Name == key.Item2)
                .Select(m => m.GetCustomAttribute<HermesMethodAttribute>()?.Name)
                .FirstOrDefault(name => name is not null)
            ?? throw new InvalidOperationException($"{key.Item1.Name}.{key.Item2} has no [HermesMethod] name."));

    public async ValueTask DisposeAsync()
    {
        await DisconnectAsync();
        GC.SuppressFinalize(this);
    }

    private async Task<JsonElement> SendAsync(string method, object? parameters, CancellationToken cancellationToken)
    {
        var socket = _socket;
        // The state check matters during Reconnecting, because OpenAsync stores the new socket
        // before the loop sets Connected.
        if (socket is null || State != HermesConnectionState.Connected)
            throw new InvalidOperationException("The Hermes client is not connected.");

        var id = Interlocked.Increment(ref _nextId);
        // Continuations run asynchronously, so completing a reply in Dispatch never runs caller
        // code on the receive loop.
        var reply = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending[id] = reply;
        try
        {
            var frame = JsonSerializer.SerializeToUtf8Bytes(new HermesRequest(id, method, parameters), _json);
            await _sendLock.WaitAsync(cancellationToken);
            try
            {
                // Not cancelled by the caller's token: cancelling a send would abort the whole socket.
                await socket.SendAsync(frame, WebSocketMessageType.Text, true, CancellationToken.None);
            }
            finally
            {
                _sendLock.Release();
            }
            // After RequestTimeout (10 seconds by default) this throws TimeoutException. The
            // server may still answer, and Dispatch then drops that reply because the finally
            // below has removed its entry.
            return await reply.Task.WaitAsync(Options.RequestTimeout, cancellationToken);
        }
        finally
        {
            _pending.TryRemove(id, out _);
        }
    }

    private async Task<ClientWebSocket> OpenAsync(CancellationToken cancellationToken)
    {
        var socket = new ClientWebSocket();
        if (!string.IsNullOrEmpty(Options.AccessToken))
            socket.Options.SetRequestHeader("Authorization", $"Bearer {Options.AccessToken}");
        try
        {
            await socket.ConnectAsync(SocketUri(), cancellationToken);
        }
        catch
        {
            socket.Dispose();
            throw;
        }
        _socket = socket;
        return socket;
    }

    private Uri SocketUri()
    {
        var uri = new UriBuilder(Options.BaseUri.AbsoluteUri.TrimEnd('/') + "/" + Options.WebSocketPath.TrimStart('/'));
        uri.Scheme = uri.Scheme switch { "http" => "ws", "https" => "wss", var scheme => scheme };
        return uri.Uri;
    }

    /// <summary>
    /// The receive loop: reads until the socket drops, then reconnects by the policy or goes disconnected.
    /// </summary>
    private async Task RunAsync(ClientWebSocket socket, CancellationToken stop)
    {
        while (true)
        {
            await ReceiveAsync(socket);
            // Replies to calls sent on the old socket can't arrive on a new one, so those calls
            // fail now.
            socket.Dispose();
            FailPending();
            if (stop.IsCancellationRequested)
                return;
            if (!Options.AutoReconnect)
            {
                // _stop and _loop stay set; the next ConnectAsync or DisconnectAsync clears them.
                _socket = null;
                SetState(HermesConnectionState.Disconnected);
                return;
            }

            SetState(HermesConnectionState.Reconnecting);
            // With the default policy the waits are 1, 2, 5 and 10 seconds, then 10 seconds for
            // every later attempt.
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    await Task.Delay(Options.ReconnectionPolicy.GetDelay(attempt), stop);
                    socket = await OpenAsync(stop);
                    break;
                }
                catch (OperationCanceledException) when (stop.IsCancellationRequested)
                {
                    // Only a cancellation of stop ends the loop. Any other failure, including
                    // another cancellation, moves on to the next attempt.
                    return;
                }
                catch (Exception)
                {
                    // The server is still away: try again after the next delay.
                }
            }
            if (stop.IsCancellationRequested)
            {
                socket.Abort();
                return;
            }
            SetState(HermesConnectionState.Connected);
        }
    }

    private async Task ReceiveAsync(ClientWebSocket socket)
    {
        var buffer = new byte[16 * 1024];
        using var message = new MemoryStream();
        try
        {
            while (true)
            {
                var received = await socket.ReceiveAsync(buffer.AsMemory(), CancellationToken.None);
                if (received.MessageType == WebSocketMessageType.Close)
                {
                    // CloseReceived means the server closed first, so its close is answered to
                    // finish the handshake.
                    if (socket.State == WebSocketState.CloseReceived)
                        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                    return;
                }
                message.Write(buffer, 0, received.Count);
                if (!received.EndOfMessage)
                    continue;
                if (received.MessageType == WebSocketMessageType.Text)
                    Dispatch(message.GetBuffer().AsMemory(0, (int)message.Length));
                message.SetLength(0);
            }
        }
        catch (Exception e) when (e is WebSocketException or ObjectDisposedException or OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Completes the call a reply answers, or raises the notification a frame carries.
    /// </summary>
    private void Dispatch(ReadOnlyMemory<byte> frame)
    {
        JsonElement root;
        try
        {
            using var document = JsonDocument.Parse(frame);
            root = document.RootElement.Clone();
        }
        catch (JsonException)
        {
            return;
        }
        if (root.ValueKind != JsonValueKind.Object)
            return;

        // A frame with an integer id is a reply. A frame whose id is not an integer is treated as
        // a notification if it has a method.
        if (root.TryGetProperty("id", out var id) && id.TryGetInt64(out var callId))
        {
            if (!_pending.TryRemove(callId, out var reply))
                return;
            if (root.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.Object)
            {
                var hermesError = error.Deserialize<HermesError>(_json)!;
                reply.TrySetException(new HermesException(hermesError.Code, hermesError.Message));
            }
            else
            {
                reply.TrySetResult(root.TryGetProperty("result", out var result) ? result : JsonNull);
            }
        }
        else if (root.TryGetProperty("method", out var method) && method.GetString() is { } name
                 && _handlers.TryGetValue(name, out var handler))
        {
            try
            {
                handler(root.TryGetProperty("params", out var parameters) ? parameters : JsonNull);
            }
            catch (Exception)
            {
                // A faulty handler or an unreadable notification must not end the receive loop.
            }
        }
    }

    private void FailPending()
    {
        // TryRemove keeps this from completing a call that Dispatch has already taken.
        foreach (var id in _pending.Keys)
        {
            if (_pending.TryRemove(id, out var reply))
                reply.TrySetException(new WebSocketException(WebSocketError.ConnectionClosedPrematurely,
                    "The Hermes connection closed before the reply arrived."));
        }
    }

    private void SetState(HermesConnectionState state)
    {
        // The event fires only on a real change, on whichever thread makes it. A DisconnectAsync
        // after the loop has already gone Disconnected raises nothing.
        if (Interlocked.Exchange(ref _state, (int)state) != (int)state)
            StateChanged?.Invoke(state);
    }
}
