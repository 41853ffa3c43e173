// Stand-in for one client socket of the Charon chat server's Hermes endpoint: reads requests, does
// the work on the in-memory ServerState, replies and sends the notifications.
using System.Buffers;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using Evlatia.Charon.Client.Models;
using Evlatia.Hermes.Core;
using Evlatia.Hermes.Core.Protocol;

namespace CharonServer;

/// <summary>The voice session a socket holds; a socket is in at most one voice channel.</summary>
public sealed record VoiceSession(
    string ChannelId, string SessionId, DateTime JoinedAtUtc, bool IsMuted, bool IsDeafened, bool IsScreenSharing);

public sealed class HermesSession
{
    private readonly WebSocket _socket;
    private readonly ServerState _state;
    private readonly string _baseUrl;
    private readonly string _host;
    private readonly System.Threading.Channels.Channel<byte[]> _outbox =
        System.Threading.Channels.Channel.CreateUnbounded<byte[]>();

    public HermesSession(WebSocket socket, ServerState state, string sub, string baseUrl, string host)
    {
        _socket = socket;
        _state = state;
        Sub = sub;
        _baseUrl = baseUrl;
        _host = host;
    }

    public string Sub { get; }

    public VoiceSession? Voice { get; set; }

    private User Me => _state.Users[Sub];

    public void Enqueue(byte[] frame) => _outbox.Writer.TryWrite(frame);

    /// <summary>One frame: <c>{"id"?, "method"?, name: value}</c>.</summary>
    public static byte[] Encode(JsonElement? id, string? method, string name, object? value)
    {
        var buffer = new ArrayBufferWriter<byte>();
        using (var writer = new Utf8JsonWriter(buffer))
        {
            writer.WriteStartObject();
            if (id is { } requestId)
            {
                writer.WritePropertyName("id");
                if (requestId.ValueKind == JsonValueKind.Undefined)
                    writer.WriteNullValue();
                else
                    requestId.WriteTo(writer);
            }
            if (method is not null)
                writer.WriteString("method", method);
            writer.WritePropertyName(name);
            JsonSerializer.Serialize(writer, value, value?.GetType() ?? typeof(object), Program.Json);
            writer.WriteEndObject();
        }
        return buffer.WrittenSpan.ToArray();
    }

    /// <summary>Serves the socket until it closes or the server stops, then leaves voice and presence.</summary>
    public async Task RunAsync(string name, CancellationToken cancellationToken)
    {
        lock (_state.Gate)
            _state.Connect(this, name);
        var writing = WriteAsync();
        try
        {
            var buffer = new byte[16 * 1024];
            using var message = new MemoryStream();
            while (true)
            {
                var received = await _socket.ReceiveAsync(buffer, cancellationToken);
                if (received.MessageType == WebSocketMessageType.Close)
                    break;
                message.Write(buffer, 0, received.Count);
                if (!received.EndOfMessage)
                    continue;
                Handle(message.ToArray());
                message.SetLength(0);
            }
            await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException)
        {
        }
        finally
        {
            lock (_state.Gate)
                _state.Disconnect(this);
            _outbox.Writer.TryComplete();
            await writing;
        }
    }

    private async Task WriteAsync()
    {
        await foreach (var frame in _outbox.Reader.ReadAllAsync())
        {
            try
            {
                await _socket.SendAsync(frame, WebSocketMessageType.Text, true, CancellationToken.None);
            }
            catch (Exception e) when (e is WebSocketException or ObjectDisposedException or OperationCanceledException)
            {
                return;
            }
        }
    }

    private void Handle(byte[] frame)
    {
        JsonElement id = default;
        byte[] reply;
        try
        {
            using var request = JsonDocument.Parse(frame);
            var root = request.RootElement;
            if (root.TryGetProperty("id", out var requestId))
                id = requestId.Clone();
            var method = root.TryGetProperty("method", out var m) ? m.GetString() : null;
            var parameters = root.TryGetProperty("params", out var p) ? p.Clone() : default;
            lock (_state.Gate)
            {
                reply = Encode(id, null, "result", Call(method ?? "", parameters));
                Enqueue(reply);
            }
            return;
        }
        catch (HermesException e)
        {
            reply = Encode(id, null, "error", new HermesError { Code = e.Code, Message = e.Message });
        }
        catch (JsonException e)
        {
            reply = Encode(id, null, "error", new HermesError { Code = 400, Message = e.Message });
        }
        catch (Exception e)
        {
            reply = Encode(id, null, "error", new HermesError { Code = 500, Message = e.Message });
        }
        Enqueue(reply);
    }

    private static T Arg<T>(JsonElement parameters)
    {
        try
        {
            if (parameters.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null)
                && parameters.Deserialize<T>(Program.Json) is { } value)
                return value;
        }
        catch (Exception e) when (e is JsonException or NotSupportedException)
        {
            throw new HermesException(400, e.Message);
        }
        throw new HermesException(400, $"Expected a {typeof(T).Name}.");
    }

    /// <summary>Runs one call on the state; the caller holds the state's gate.</summary>
    private object? Call(string method, JsonElement p)
    {
        switch (method)
        {
            case "auth.refresh":
                var claims = Program.ReadToken(Arg<string>(p)) ?? throw new HermesException(401, "Invalid or expired token.");
                return claims.Sub == Sub ? null : throw new HermesException(403, "The token belongs to another user.");

            case "channels.list":
                return _state.SortedChannels();
            case "channels.create":
            {
                var channel = Arg<Channel>(p);
                if (_state.Channels.Any(c => c.Id == channel.Id))
                    throw new HermesException(400, $"Channel {channel.Id.Id} already exists.");
                _state.Channels.Add(channel);
                _state.Broadcast("channels.changed", _state.SortedChannels());
                return null;
            }
            case "channels.delete":
            {
                var channel = _state.FindChannel(Arg<Channel>(p).Id.Id);
                _state.Channels.Remove(channel);
                if (_state.Messages.Remove(channel.Id.Id, out var messages))
                    foreach (var stored in messages)
                        _state.MessagesById.Remove(stored.Message.Id.Id);
                foreach (var session in _state.Sessions.Where(s => s.Voice?.ChannelId == channel.Id.Id.ToString()).ToList())
                    _state.LeaveVoice(session);
                _state.Broadcast("channels.deleted", new ChannelDeletedNotification(channel.Id));
                return null;
            }
            case "channels.modify":
            {
                var channel = Arg<Channel>(p);
                _state.Channels[_state.Channels.IndexOf(_state.FindChannel(channel.Id.Id))] = channel;
                _state.Broadcast("channels.changed", _state.SortedChannels());
                return null;
            }
            case "channels.sort":
                foreach (var sort in Arg<ChannelSort[]>(p))
                {
                    var channel = _state.FindChannel(sort.ChannelId.Id);
                    _state.Channels[_state.Channels.IndexOf(channel)] = channel with { Position = sort.Position };
                }
                _state.Broadcast("channels.changed", _state.SortedChannels());
                return null;

            case "users.list":
                return _state.Users.Values.ToArray();
            case "users.me":
                return Me;
            case "users.online":
                return _state.Online();
            case "users.modify":
            {
                var name = Arg<User>(p).Name?.Name;
                if (string.IsNullOrWhiteSpace(name))
                    throw new HermesException(400, "A user needs a name.");
                return _state.UpdateUser(Me with { Name = new UserName(name) });
            }
            case "users.avatar.prepare":
                return _state.PrepareUpload(_baseUrl, "avatars", ReadPrepareRequest(p));
            case "users.avatar.confirm":
            {
                var blobId = Arg<string>(p);
                if (_state.Blobs.GetValueOrDefault(blobId)?.Data is null)
                    throw new HermesException(404, $"No uploaded blob {blobId}.");
                return _state.UpdateUser(Me with { AvatarBlobId = blobId });
            }
            case "users.avatar.remove":
                return _state.UpdateUser(Me with { AvatarBlobId = null });
            case "users.config.get":
                return _state.Configs.GetValueOrDefault(Sub);
            case "users.config.set":
                _state.Configs[Sub] = Arg<SetClientConfigRequest>(p).Json;
                return null;

            case "voice.states":
                return _state.Channels.Where(c => c.Type == ChannelType.Voice).OrderBy(c => c.Position)
                    .Select(c => new VoiceChannelState(c.Id.Id.ToString(), _state.Sessions
                        .Where(s => s.Voice?.ChannelId == c.Id.Id.ToString())
                        .Select(s => new VoiceChannelMember(s.Sub, s.Voice!.SessionId, s.Voice.JoinedAtUtc,
                            s.Voice.IsMuted, s.Voice.IsDeafened, s.Voice.IsScreenSharing))
                        .ToArray()))
                    .ToArray();
            case "voice.join":
            {
                var request = Arg<JoinVoiceChannelRequest>(p);
                var channelId = _state.FindVoiceChannel(request.ChannelId).Id.Id.ToString();
                _state.LeaveVoice(this);
                Voice = new VoiceSession(channelId, Guid.NewGuid().ToString(), DateTime.UtcNow, request.IsMuted, request.IsDeafened, false);
                _state.Broadcast("voice.participant.joined", new VoiceParticipantJoinedNotification(
                    channelId, Sub, Voice.SessionId, Voice.IsMuted, Voice.IsDeafened, false));
                return JoinResult();
            }
            case "voice.leave":
                if (Voice is not null && Voice.ChannelId == _state.FindVoiceChannel(Arg<string>(p)).Id.Id.ToString())
                    _state.LeaveVoice(this);
                return null;
            case "voice.refresh":
                return Voice is not null && Voice.ChannelId == _state.FindVoiceChannel(Arg<string>(p)).Id.Id.ToString()
                    ? JoinResult()
                    : throw new HermesException(404, "Not in that voice channel.");
            case "voice.kick":
            {
                var request = Arg<KickParticipantRequest>(p);
                _state.Demand<KickParticipantsPermission>(Sub);
                var sessions = SessionsIn(request.UserSub, _state.FindVoiceChannel(request.ChannelId));
                foreach (var session in sessions)
                    _state.LeaveVoice(session);
                return null;
            }
            case "voice.move":
            {
                var request = Arg<MoveParticipantRequest>(p);
                _state.Demand<KickParticipantsPermission>(Sub);
                var to = _state.FindVoiceChannel(request.ToChannelId).Id.Id.ToString();
                // The moved client joins the new channel itself, which sends the left and joined
                // notices that keep every client's voice state in step.
                foreach (var session in SessionsIn(request.UserSub, _state.FindVoiceChannel(request.FromChannelId)))
                    _state.Broadcast("voice.moved", new VoiceMovedNotification(session.Sub, session.Voice!.SessionId, session.Voice.ChannelId, to));
                return null;
            }
            case "voice.state":
            {
                var request = Arg<UpdateVoiceStateRequest>(p);
                if (Voice is null)
                    throw new HermesException(404, "Not in a voice channel.");
                Voice = Voice with { IsMuted = request.IsMuted, IsDeafened = request.IsDeafened, IsScreenSharing = request.IsScreenSharing };
                _state.Broadcast("voice.state.changed", new VoiceStateChangedNotification(
                    Voice.ChannelId, Sub, Voice.SessionId, Voice.IsMuted, Voice.IsDeafened, Voice.IsScreenSharing));
                return null;
            }

            case "messages.fetch":
            {
                var request = Arg<FetchMessagesRequest>(p);
                if (request.PageSize <= 0)
                    throw new HermesException(400, "PageSize must be positive.");
                var channel = _state.FindChannel(request.ChannelId.Id);
                var list = _state.Messages.GetValueOrDefault(channel.Id.Id) ?? [];
                var end = list.Count;
                if (request.Before is not null)
                {
                    end = list.FindIndex(m => m.Message.Id == request.Before);
                    if (end < 0)
                        throw new HermesException(404, $"Unknown message {request.Before.Id} in that channel.");
                }
                var start = Math.Max(0, end - request.PageSize);
                return list.GetRange(start, end - start).Select(m => m.Message).ToArray();
            }
            case "messages.send":
            {
                var request = Arg<SendMessageRequest>(p);
                var channel = _state.FindChannel(request.ChannelId.Id);
                if (request.Content?.Text is null)
                    throw new HermesException(400, "A message needs content.");
                if (request.ReplyToId is not null && _state.FindMessage(request.ReplyToId.Id).Message.ChannelId != channel.Id)
                    throw new HermesException(400, "The reply is in another channel.");
                var message = new Message(new MessageId(Guid.NewGuid()), channel.Id, new UserSub(Sub), request.Content,
                    DateTime.UtcNow, null, request.ReplyToId, []);
                _state.AddMessage(message);
                _state.Broadcast("messages.received", new MessageNotification(message));
                var text = request.Content.Text;
                var preview = text.Length > 100 ? text[..100] : text;
                foreach (var user in _state.Users.Values.Where(u => u.Sub.Sub != Sub
                             && text.Contains("@" + u.Name.Name, StringComparison.OrdinalIgnoreCase)))
                    _state.Notify(user.Sub.Sub, "messages.mention", new MentionNotification(message.Id, channel.Id, message.AuthorSub, preview));
                foreach (var other in _state.Online().Where(s => s != Sub))
                    _state.Notify(other, "messages.unread", _state.Unread(other));
                return message;
            }
            case "messages.edit":
            {
                var request = Arg<EditMessageRequest>(p);
                var stored = OwnMessage(request.MessageId);
                stored.Message = stored.Message with { Content = request.Content, EditedAtUtc = DateTime.UtcNow };
                _state.Broadcast("messages.changed", stored.Message);
                return stored.Message;
            }
            case "messages.delete":
            {
                var message = OwnMessage(Arg<MessageId>(p)).Message;
                _state.Messages[message.ChannelId.Id].RemoveAll(m => m.Message.Id == message.Id);
                _state.MessagesById.Remove(message.Id.Id);
                _state.Broadcast("messages.deleted", new MessageDeletedNotification(message.Id, message.ChannelId));
                return null;
            }
            case "messages.react.add":
            case "messages.react.remove":
            {
                var request = Arg<ReactionRequest>(p);
                var stored = _state.FindMessage(request.MessageId.Id);
                var reactions = stored.Message.Reactions.ToList();
                var index = reactions.FindIndex(r => r.Emoji == request.Emoji);
                var subs = index < 0 ? [] : reactions[index].UserSubs.Where(s => s != Sub).ToList();
                if (method == "messages.react.add")
                    subs.Add(Sub);
                var reaction = new Reaction(request.Emoji, subs);
                if (index < 0)
                    reactions.Add(reaction);
                else
                    reactions[index] = reaction;
                stored.Message = stored.Message with { Reactions = reactions.Where(r => r.UserSubs.Count > 0).ToArray() };
                _state.Broadcast("messages.changed", stored.Message);
                return stored.Message;
            }
            case "messages.read":
            {
                var request = Arg<MarkAsReadRequest>(p);
                var stored = _state.FindMessage(request.MessageId.Id);
                var key = (Sub, stored.Message.ChannelId.Id);
                _state.ReadMarks[key] = Math.Max(_state.ReadMarks.GetValueOrDefault(key), stored.Seq);
                _state.Notify(Sub, "messages.read", new ReadStatusNotification(stored.Message.ChannelId, stored.Message.Id));
                _state.Notify(Sub, "messages.unread", _state.Unread(Sub));
                return null;
            }
            case "messages.typing":
            {
                var channel = _state.FindChannel(Arg<ChannelId>(p).Id);
                _state.Broadcast("messages.typing", new TypingNotification(channel.Id, new UserSub(Sub)), s => s.Sub != Sub);
                return null;
            }
            case "messages.unread":
                return _state.Unread(Sub);

            case "roles.list":
                return _state.SortedRoles();
            case "roles.create":
            {
                var request = Arg<CustomRole>(p);
                _state.Demand<ManageRolesPermission>(Sub);
                var role = new Role(new RoleId(Guid.NewGuid()), request.Name, request.Color,
                    _state.Roles.Count == 0 ? 0 : _state.Roles.Max(r => r.Position) + 1, request.Permissions ?? [], []);
                _state.Roles.Add(role);
                _state.Broadcast("roles.changed", _state.SortedRoles());
                return role;
            }
            case "roles.update":
            {
                var request = Arg<Role>(p);
                _state.Demand<ManageRolesPermission>(Sub);
                var index = _state.Roles.IndexOf(FindRole(request.Id));
                var role = _state.Roles[index] = _state.Roles[index] with
                {
                    Name = request.Name, Color = request.Color, Permissions = request.Permissions ?? [], Members = request.Members ?? [],
                };
                _state.Broadcast("roles.changed", _state.SortedRoles());
                return role;
            }
            case "roles.delete":
            {
                var id = Arg<RoleId>(p);
                _state.Demand<ManageRolesPermission>(Sub);
                _state.Roles.Remove(FindRole(id));
                _state.Broadcast("roles.changed", _state.SortedRoles());
                return null;
            }
            case "roles.sort":
            {
                var sorts = Arg<RoleSort[]>(p);
                _state.Demand<ManageRolesPermission>(Sub);
                foreach (var sort in sorts)
                    _state.Roles[_state.Roles.IndexOf(FindRole(sort.RoleId))] = FindRole(sort.RoleId) with { Position = sort.Position };
                _state.Broadcast("roles.changed", _state.SortedRoles());
                return null;
            }

            default:
                throw new HermesException(501, $"Unknown method '{method}'.");
        }
    }

    private VoiceJoinResult JoinResult() => new(Voice!.ChannelId, Voice.SessionId, $"ws://{_host}/livekit",
        Convert.ToHexString(RandomNumberGenerator.GetBytes(24)));

    private List<HermesSession> SessionsIn(string userSub, Channel channel)
    {
        var sessions = _state.Sessions.Where(s => s.Sub == userSub && s.Voice?.ChannelId == channel.Id.Id.ToString()).ToList();
        return sessions.Count > 0 ? sessions : throw new HermesException(404, $"{userSub} is not in that voice channel.");
    }

    private StoredMessage OwnMessage(MessageId id)
    {
        var stored = _state.FindMessage(id.Id);
        return stored.Message.AuthorSub.Sub == Sub ? stored : throw new HermesException(403, "Only the author may change a message.");
    }

    private Role FindRole(RoleId id) =>
        _state.Roles.FirstOrDefault(r => r.Id == id) ?? throw new HermesException(404, $"Unknown role {id.Id}.");

    /// <summary>
    /// PrepareUploadRequest has two public constructors, so System.Text.Json cannot build it; its fields are read by hand.
    /// </summary>
    public static string? ReadPrepareRequest(JsonElement p) =>
        p.ValueKind == JsonValueKind.Object && p.TryGetProperty("fileName", out var name) && name.ValueKind == JsonValueKind.String
            ? name.GetString()
            : null;
}
