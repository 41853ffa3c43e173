// Stand-in for the Charon chat server's storage: users, channels, messages, roles, voice sessions
// and blobs, all held in memory for as long as the process runs.
using Evlatia.Charon.Client.Models;
using Evlatia.Hermes.Core;

namespace CharonServer;

public sealed class StoredMessage(long seq, Message message)
{
    public long Seq { get; } = seq;
    public Message Message { get; set; } = message;
}

public sealed class Blob(string? fileName)
{
    public string? FileName { get; } = fileName;
    public byte[]? Data { get; set; }
}

/// <summary>
/// The server's whole state. Callers hold <see cref="Gate"/> while they read or change it.
/// </summary>
public sealed class ServerState
{
    private long _nextSeq;

    public ServerState()
    {
        Channels.Add(new Channel(new ChannelId(Guid.NewGuid()), "general", ChannelType.Text, 0));
        Channels.Add(new Channel(new ChannelId(Guid.NewGuid()), "Voice", ChannelType.Voice, 1));
    }

    public object Gate { get; } = new();
    public Dictionary<string, User> Users { get; } = new();
    public Dictionary<string, string> Configs { get; } = new();
    public List<Channel> Channels { get; } = new();
    public Dictionary<Guid, List<StoredMessage>> Messages { get; } = new();
    public Dictionary<Guid, StoredMessage> MessagesById { get; } = new();
    /// <summary>Per user and channel: the Seq of the newest message read.</summary>
    public Dictionary<(string Sub, Guid Channel), long> ReadMarks { get; } = new();
    public List<Role> Roles { get; } = new();
    public Dictionary<string, Blob> Blobs { get; } = new();
    public List<HermesSession> Sessions { get; } = new();

    public Channel[] SortedChannels() => Channels.OrderBy(c => c.Position).ToArray();

    public Role[] SortedRoles() => Roles.OrderByDescending(r => r.Position).ToArray();

    public string[] Online() => Sessions.Select(s => s.Sub).Distinct().ToArray();

    public Channel FindChannel(Guid id) =>
        Channels.FirstOrDefault(c => c.Id.Id == id) ?? throw new HermesException(404, $"Unknown channel {id}.");

    public Channel FindVoiceChannel(string id) =>
        Guid.TryParse(id, out var guid) && FindChannel(guid) is { Type: ChannelType.Voice } channel
            ? channel
            : throw new HermesException(400, $"{id} is not a voice channel.");

    public StoredMessage FindMessage(Guid id) =>
        MessagesById.GetValueOrDefault(id) ?? throw new HermesException(404, $"Unknown message {id}.");

    public StoredMessage AddMessage(Message message)
    {
        var stored = new StoredMessage(++_nextSeq, message);
        if (!Messages.TryGetValue(message.ChannelId.Id, out var list))
            Messages[message.ChannelId.Id] = list = new List<StoredMessage>();
        list.Add(stored);
        MessagesById[message.Id.Id] = stored;
        return stored;
    }

    /// <summary>The channels with messages from others that the user has not read yet.</summary>
    public UnreadChannelSummary[] Unread(string sub) =>
        Messages.Select(pair => new UnreadChannelSummary(new ChannelId(pair.Key), pair.Value.Count(m =>
                m.Message.AuthorSub.Sub != sub && m.Seq > ReadMarks.GetValueOrDefault((sub, pair.Key)))))
            .Where(u => u.UnreadCount > 0)
            .ToArray();

    /// <summary>The owner holds every permission; others hold those of their roles.</summary>
    public void Demand<T>(string sub) where T : Permission
    {
        if (Users.GetValueOrDefault(sub)?.IsOwner == true)
            return;
        if (!Roles.Any(r => r.Members.Contains(sub) && r.Permissions.Any(p => p is T)))
            throw new HermesException(403, $"Needs the {typeof(T).Name}.");
    }

    public void Broadcast(string method, object? value, Func<HermesSession, bool>? to = null)
    {
        var frame = HermesSession.Encode(null, method, "params", value);
        foreach (var session in Sessions)
            if (to is null || to(session))
                session.Enqueue(frame);
    }

    public void Notify(string sub, string method, object? value) => Broadcast(method, value, s => s.Sub == sub);

    public void Connect(HermesSession session, string name)
    {
        var isNew = !Users.ContainsKey(session.Sub);
        if (isNew)
            Users[session.Sub] = new User(new UserSub(session.Sub), new UserName(name), null, IsOwner: Users.Count == 0);
        Sessions.Add(session);
        if (isNew)
            Broadcast("users.changed", Users.Values.ToArray());
        Broadcast("presence.changed", Online());
    }

    public void Disconnect(HermesSession session)
    {
        Sessions.Remove(session);
        LeaveVoice(session);
        Broadcast("presence.changed", Online());
    }

    public void LeaveVoice(HermesSession session)
    {
        if (session.Voice is not { } voice)
            return;
        session.Voice = null;
        Broadcast("voice.participant.left", new VoiceParticipantLeftNotification(voice.ChannelId, session.Sub, voice.SessionId));
    }

    /// <summary>Sets the user's record and tells everyone, and the user's own sockets.</summary>
    public User UpdateUser(User user)
    {
        Users[user.Sub.Sub] = user;
        Broadcast("users.changed", Users.Values.ToArray());
        Notify(user.Sub.Sub, "users.me.changed", user);
        return user;
    }

    /// <summary>Opens an upload ticket; the bytes arrive later through PUT /blobs/upload/{id}.</summary>
    public PrepareUploadResponse PrepareUpload(string baseUrl, string kind, string? fileName)
    {
        var id = Guid.NewGuid().ToString("N");
        Blobs[id] = new Blob(fileName);
        return new PrepareUploadResponse(
            $"{baseUrl}/blobs/{kind}/{id}",
            $"{baseUrl}/blobs/upload/{id}",
            "PUT",
            new Dictionary<string, string> { ["Content-Type"] = "application/octet-stream" });
    }
}
