// Stand-in for LiveKit's SDK (LiveKit.Rtc) and its media server: a room that "connects" to nowhere
// with the url and token it is given, a local participant that keeps the tracks it publishes, and
// no remote participant ever (so the room never raises its participant, track or speaker events).
// Only the members Pnyx calls.
using LiveKit.Proto;

namespace LiveKit.Rtc;

public abstract class Track
{
    private protected Track(string name, TrackKind kind)
    {
        Name = name;
        Kind = kind;
    }

    public string Sid { get; } = "TR_" + Guid.NewGuid().ToString("N")[..12];
    public string Name { get; }
    public TrackKind Kind { get; }

    internal virtual FrameFeed<AudioFrame>? AudioFeed => null;
    internal virtual FrameFeed<VideoFrameEvent>? VideoFeed => null;
}

public sealed class LocalAudioTrack : Track
{
    private readonly AudioSource _source;

    private LocalAudioTrack(string name, AudioSource source) : base(name, TrackKind.KindAudio) => _source = source;

    public static LocalAudioTrack CreateAudioTrack(string name, AudioSource source) => new(name, source);

    internal override FrameFeed<AudioFrame> AudioFeed => _source.Feed;
}

public sealed class LocalVideoTrack : Track
{
    private readonly FrameFeed<VideoFrameEvent> _feed;

    internal LocalVideoTrack(string name, FrameFeed<VideoFrameEvent> feed) : base(name, TrackKind.KindVideo) => _feed = feed;

    internal override FrameFeed<VideoFrameEvent> VideoFeed => _feed;
}

/// <summary>A track subscribed from a remote participant (never made here: no media server).</summary>
public sealed class RemoteTrack : Track
{
    internal RemoteTrack(string name, TrackKind kind) : base(name, kind) { }
}

public sealed class TrackPublishOptions
{
    public TrackSource Source { get; set; }
}

public abstract class TrackPublication
{
    private protected TrackPublication(string sid, TrackSource source)
    {
        Sid = sid;
        Source = source;
    }

    public string Sid { get; }
    public TrackSource Source { get; }
}

public sealed class LocalTrackPublication : TrackPublication
{
    internal LocalTrackPublication(Track track, TrackSource source) : base(track.Sid, source) => Track = track;

    public Track Track { get; }
}

public sealed class RemoteTrackPublication : TrackPublication
{
    internal RemoteTrackPublication(string sid, TrackSource source) : base(sid, source) { }
}

public abstract class Participant
{
    private protected Participant(string identity) => Identity = identity;

    public string Identity { get; }
}

public sealed class LocalParticipant : Participant
{
    private readonly Dictionary<string, LocalTrackPublication> _publications = [];

    internal LocalParticipant(string identity) : base(identity) { }

    public IReadOnlyDictionary<string, LocalTrackPublication> TrackPublications
    {
        get { lock (_publications) return new Dictionary<string, LocalTrackPublication>(_publications); }
    }

    public Task<LocalTrackPublication> PublishTrackAsync(Track track, TrackPublishOptions options, CancellationToken cancellationToken = default)
    {
        if (track is RemoteTrack)
            throw new ArgumentException("A remote track cannot be published.", nameof(track));
        var publication = new LocalTrackPublication(track, options.Source);
        lock (_publications) _publications[track.Sid] = publication;
        return Task.FromResult(publication);
    }

    public Task UnpublishTrackAsync(string trackSid, CancellationToken cancellationToken = default)
    {
        lock (_publications) _publications.Remove(trackSid);
        return Task.CompletedTask;
    }
}

public sealed class RemoteParticipant : Participant
{
    internal RemoteParticipant(string identity) : base(identity) { }
}

public sealed class Room
{
#pragma warning disable CS0067 // no media server: nobody else is ever in the room
    public event Action<RemoteParticipant>? ParticipantConnected;
    public event Action<RemoteParticipant>? ParticipantDisconnected;
    public event Action<RemoteTrack, RemoteTrackPublication, RemoteParticipant>? TrackSubscribed;
    public event Action<RemoteTrack, RemoteTrackPublication, RemoteParticipant>? TrackUnsubscribed;
    public event Action<IReadOnlyList<Participant>>? ActiveSpeakersChanged;
    /// <summary>Raised when the server ends the connection (not for DisconnectAsync).</summary>
    public event Action? Disconnected;
#pragma warning restore CS0067

    public bool IsConnected { get; private set; }

    public LocalParticipant? LocalParticipant { get; private set; }

    public IReadOnlyDictionary<string, RemoteParticipant> RemoteParticipants { get; } = new Dictionary<string, RemoteParticipant>();

    /// <summary>"Connects": checks the url (ws, wss, http or https) and that there is a token.</summary>
    public Task ConnectAsync(string url, string token, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Any absolute ws, wss, http or https url is accepted without contacting it, so a url with
        // no LiveKit server behind it still "connects" here, where LiveKit would fail to connect.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme is not ("ws" or "wss" or "http" or "https"))
            throw new ArgumentException($"Not a LiveKit url: '{url}'.", nameof(url));
        // The token is only checked for being present: it is never decoded or verified, unlike a
        // LiveKit server, which refuses a connection whose token is invalid or expired.
        if (string.IsNullOrWhiteSpace(token))
            throw new ArgumentException("No access token.", nameof(token));
        // The identity is always "local" in this stub, whatever the token says, whereas LiveKit
        // takes a participant's identity from the access token it connects with.
        LocalParticipant = new LocalParticipant("local");
        IsConnected = true;
        return Task.CompletedTask;
    }

    public Task DisconnectAsync()
    {
        IsConnected = false;
        return Task.CompletedTask;
    }
}
