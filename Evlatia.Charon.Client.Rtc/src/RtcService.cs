/*
 * Runs a voice call over a gateway and a LiveKit room. JoinAsync gets a join result from the
 * gateway, builds the microphone source, the mixer and the playback stream, and then connects a
 * Room whose events fill per-session Remote records. Every public change to the call runs one at a
 * time through LockedAsync on a semaphore, and gateway and room callbacks queue for the same
 * semaphore through InBackground. Participant records sit under a separate monitor lock, because
 * room events read and write them without the semaphore. Room handlers compare their bound room
 * with _room so that events from a dropped room are ignored, and events are raised outside the
 * monitor lock.
 */
using Evlatia.Charon.Client.Models;
using Evlatia.Charon.Client.Rtc.Internal.Audio;
using Evlatia.Charon.Client.Rtc.Internal.Video;
using Evlatia.Charon.Client.Rtc.Internal.Video.Camera;
using Evlatia.Charon.Client.Rtc.Internal.Video.ScreenCapture;
using FlashCap;
using LiveKit.Proto;
using LiveKit.Rtc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using PortAudioSharp;

namespace Evlatia.Charon.Client.Rtc;

/// <summary>
/// The call service: joins a voice channel through the gateway and then the LiveKit room of the
/// join result; sends the microphone through a capture stream into an AudioSource, plays every
/// remote participant's audio (each with its own volume) through one mixer and playback stream,
/// and carries the camera and screen share tracks. The participants include this session itself.
/// </summary>
public sealed class RtcService : IRtcService
{
    private const int SampleRate = 48000;
    private const int Channels = 1;
    /// <summary>
    /// Sets the mixer frame size: 480 samples at 48000 Hz is 10 ms of mono audio per frame.
    /// </summary>
    private const int SamplesPerFrame = 480;
    private const int ScreenShareFramerate = 30;
    /// <summary>
    /// These bound the camera mode chosen in SetCameraEnabledAsync. A mode counts as fitting only
    /// when both its width and its height are within the limits.
    /// </summary>
    private const int MaxCameraWidth = 1280;
    private const int MaxCameraHeight = 720;

    private readonly IRtcVoiceGateway _gateway;
    private readonly ILogger _logger;
    /// <summary>
    /// When this is null, ReportVoiceStateAsync returns at once and nothing is sent.
    /// </summary>
    private readonly Func<bool, bool, bool, CancellationToken, Task>? _updateVoiceState;

    /// <summary>Serialises joining, leaving and every change of the call's streams and tracks.</summary>
    private readonly SemaphoreSlim _lock = new(1, 1);

    /// <summary>Guards the participant records, which room events update from LiveKit's threads.</summary>
    private readonly object _sync = new();
    /// <summary>
    /// Keyed by LiveKit identity, which is taken to be the session id. It holds only other
    /// sessions; this session is kept in _self.
    /// </summary>
    private readonly Dictionary<string, Remote> _remotes = [];
    /// <summary>
    /// Volumes outlive the Remote records, so a session that leaves and comes back, or reappears
    /// after a reconnect, gets its last volume again. Entries are never removed.
    /// </summary>
    private readonly Dictionary<string, float> _volumes = [];
    /// <summary>
    /// Null outside a call. It is set only after the room has connected.
    /// </summary>
    private RtcParticipant? _self;

    /// <summary>
    /// IsConnected and RequireCall test a non-null _room. The join, leave and setter paths test a
    /// non-null _sessionId to tell whether a call is in progress.
    /// </summary>
    private Room? _room;
    private string? _channelId;
    /// <summary>
    /// Compared with gateway notifications to recognise this session.
    /// </summary>
    private string? _sessionId;

    /// <summary>
    /// The capture stream is built over _micSource, which _micTrack publishes. Remote audio streams
    /// are added to _mixer, and _playback is built over it. JoinCoreAsync creates these and
    /// EndCallAsync tears them down.
    /// </summary>
    private AudioSource? _micSource;
    private LocalAudioTrack? _micTrack;
    private LocalTrackPublication? _micPublication;
    private PortAudioCaptureStream? _capture;
    private AudioMixer? _mixer;
    private PortAudioPlaybackStream? _playback;
    /// <summary>
    /// The mic monitor does not depend on a call, and EndCallAsync leaves it running. It ends only
    /// through StopMonitorAsync or Dispose.
    /// </summary>
    private PortAudioLoopbackStream? _monitor;
    /// <summary>
    /// Camera and screen sources outlive a room reconnect: ConnectRoomAsync publishes them again on
    /// the new room.
    /// </summary>
    private CameraVideoSource? _camera;
    private LocalTrackPublication? _cameraPublication;
    private IScreenCaptureSource? _screen;
    private LocalTrackPublication? _screenPublication;

    /// <summary>
    /// Indices into PortAudio's device list. They start as its defaults and are checked by
    /// CheckDevice when changed.
    /// </summary>
    private int _inputDevice;
    private int _outputDevice;
    /// <summary>
    /// Kept while deafened as well. PlaybackVolume combines the two, so undeafening brings this
    /// volume back.
    /// </summary>
    private float _masterVolume = 1f;
    private float _gateThreshold;
    /// <summary>
    /// Mute and deafen can be changed outside a call and apply at the next join. They are sent with
    /// the gateway join request, and the mute flag decides whether capture starts.
    /// </summary>
    private bool _micEnabled = true;
    private bool _deafened;
    private bool _noiseSuppressed;

    /// <summary>
    /// updateVoiceState, when given, reports (muted, deafened, screen sharing) to the server on every
    /// change of those while in a channel.
    /// </summary>
    public RtcService(
        IRtcVoiceGateway gateway,
        ILogger<RtcService>? logger = null,
        Func<bool, bool, bool, CancellationToken, Task>? updateVoiceState = null)
    {
        _gateway = gateway;
        _logger = (ILogger?)logger ?? NullLogger.Instance;
        _updateVoiceState = updateVoiceState;
        // PortAudio is initialised per instance here and terminated in Dispose. The default device
        // indices are read only after it is initialised.
        PortAudio.Initialize();
        _inputDevice = PortAudio.DefaultInputDevice;
        _outputDevice = PortAudio.DefaultOutputDevice;
        // Both handlers go through InBackground, so they wait behind any locked operation. Dispose
        // removes them.
        _gateway.VoiceParticipantLeft += OnVoiceParticipantLeft;
        _gateway.VoiceMoved += OnVoiceMoved;
    }

    /// <summary>
    /// Holds one remote session. Its RtcParticipant is replaced with copies made by 'with'. Its
    /// audio and video adapters are disposed through DisposeRemote or the unsubscribe handler.
    /// </summary>
    private sealed class Remote(RtcParticipant participant)
    {
        public RtcParticipant Participant { get; set; } = participant;
        public VolumedAudioStream? Audio { get; set; }
        public RemoteVideoSourceAdapter? Camera { get; set; }
        public RemoteVideoSourceAdapter? Screen { get; set; }
    }

    public event Action? Connected;
    public event Action? Disconnected;
    public event Action? Kicked;
    public event Action<RtcParticipant>? ParticipantJoined;
    public event Action<RtcParticipant>? ParticipantLeft;
    public event Action<RtcParticipant>? ParticipantStateChanged;
    public event Action<RtcParticipant, IVideoSource>? CameraTrackAdded;
    public event Action<RtcParticipant, IVideoSource>? CameraTrackRemoved;
    public event Action<RtcParticipant, IVideoSource>? ScreenShareTrackAdded;
    public event Action<RtcParticipant, IVideoSource>? ScreenShareTrackRemoved;
    public event Action? ScreenShareStopped;

    /// <summary>
    /// Reads false during a reconnect in OnRoomDisconnected, because _room is null there while
    /// _channelId is still set.
    /// </summary>
    public bool IsConnected => _room is not null;
    public string? CurrentChannelId => _channelId;

    public IReadOnlyList<RtcParticipant> Participants
    {
        // Takes a snapshot under _sync, with this session first when it is present, so the list
        // stays consistent with room events arriving on other threads.
        get
        {
            lock (_sync)
                return [.. _self is null ? Array.Empty<RtcParticipant>() : [_self], .. _remotes.Values.Select(r => r.Participant)];
        }
    }

    public bool IsMicrophoneEnabled => _micEnabled;
    public bool IsDeafened => _deafened;
    public float MasterVolume => _masterVolume;
    public bool IsCameraEnabled => _camera is not null;
    public bool IsScreenSharing => _screen is not null;
    public bool IsNoiseSuppressed => _noiseSuppressed;
    public float GateThreshold => _gateThreshold;
    public bool IsCapturing => _capture is not null;
    public bool IsMonitoring => _monitor is not null;

    /// <summary>The level of the call's capture stream, else of the mic monitor, else 0.</summary>
    public float InputLevel => _capture?.InputLevel ?? _monitor?.InputLevel ?? 0f;

    /// <summary>
    /// Each read enumerates the devices again. A device is listed by having more than zero channels
    /// of that kind, so a device with both inputs and outputs appears in both lists.
    /// </summary>
    public IReadOnlyList<AudioDeviceInfo> InputDevices => ListDevices(d => d.maxInputChannels);
    public IReadOnlyList<AudioDeviceInfo> OutputDevices => ListDevices(d => d.maxOutputChannels);

    /// <summary>
    /// Deafening zeroes the playback volume instead of stopping playback, so remote streams stay in
    /// the mixer.
    /// </summary>
    private float PlaybackVolume => _deafened ? 0f : _masterVolume;

    // ── joining and leaving ──────────────────────────────────────────────────

    public Task JoinAsync(string channelId, CancellationToken cancellationToken = default) =>
        LockedAsync(async () =>
        {
            // Joining the current channel again does nothing. Example: in channel "a",
            // JoinAsync("b") first ends the call in "a", leaving it on the gateway, and then joins
            // "b".
            if (_channelId == channelId)
                return;
            // Tests the session rather than the room, so a call that is in the middle of a
            // reconnect is still ended.
            if (_sessionId is not null)
                await EndCallAsync(leaveGateway: true, kicked: false);
            await JoinCoreAsync(channelId, cancellationToken);
        }, cancellationToken);

    public Task LeaveAsync(CancellationToken cancellationToken = default) =>
        LockedAsync(() => _sessionId is null ? Task.CompletedTask : EndCallAsync(leaveGateway: true, kicked: false), cancellationToken);

    private async Task JoinCoreAsync(string channelId, CancellationToken ct)
    {
        // The current mute and deafen flags go with the join, so the server starts with the local
        // state.
        VoiceJoinResult result = await _gateway.JoinVoiceChannelAsync(channelId, !_micEnabled, _deafened, ct);
        // Set before anything else can fail, so a kick or a failed start still finds this session.
        _channelId = channelId;
        _sessionId = result.SessionId;
        try
        {
            _micSource = new AudioSource(SampleRate, Channels);
            _micTrack = LocalAudioTrack.CreateAudioTrack("microphone", _micSource);
            _mixer = new AudioMixer(SampleRate, Channels, SamplesPerFrame);
            // Playback starts over an empty mixer. Remote streams are added as their audio tracks
            // subscribe.
            _playback = new PortAudioPlaybackStream(_outputDevice, _mixer) { MasterVolume = PlaybackVolume };
            // While muted, no capture stream is created, so the input device stays closed.
            if (_micEnabled)
                StartCapture();
            await ConnectRoomAsync(result, ct);
        }
        catch
        {
            // Any failure after the gateway join, cancellation included, is undone here. That also
            // leaves the channel on the gateway, and the exception is then rethrown.
            await EndCallAsync(leaveGateway: true, kicked: false);
            throw;
        }

        RtcParticipant self = new(result.SessionId, ResolveUserSub(result.SessionId), false, !_micEnabled, _deafened, false, false, 1f);
        // Self is recorded only after the room connects, so a start that failed never appears in
        // Participants or in ParticipantJoined.
        lock (_sync)
            _self = self;
        // Remotes already in the room were announced inside ConnectRoomAsync, so listeners get
        // their ParticipantJoined before Connected.
        Connected?.Invoke();
        ParticipantJoined?.Invoke(self);
    }

    /// <summary>Connects a new room with the join result and publishes what this session sends.</summary>
    private async Task ConnectRoomAsync(VoiceJoinResult result, CancellationToken ct)
    {
        var room = new Room();
        // Each handler captures this room. Once a reconnect installs a new Room, late events from
        // the old one fail the ReferenceEquals checks and are dropped.
        room.ParticipantConnected += p => OnRemoteParticipant(room, p);
        room.ParticipantDisconnected += p => OnParticipantDisconnected(room, p);
        room.TrackSubscribed += (track, publication, p) => OnTrackSubscribed(room, track, publication, p);
        room.TrackUnsubscribed += (_, publication, p) => OnTrackUnsubscribed(room, publication, p);
        room.ActiveSpeakersChanged += speakers => OnActiveSpeakersChanged(room, speakers);
        room.Disconnected += () => OnRoomDisconnected(room);
        await room.ConnectAsync(result.Url, result.Token, ct);
        // _room is set only after the connection succeeds, and until then the handlers ignore this
        // room's events. The loop below catches up on the participants who are already present.
        _room = room;

        // On a reconnect this republishes what was live before: the mic only while it is enabled,
        // and the camera and screen only while their sources still exist.
        if (_micEnabled)
            _micPublication = await PublishAsync(_micTrack!, TrackSource.SourceMicrophone, ct);
        if (_camera is not null)
            _cameraPublication = await PublishAsync(_camera.CreateTrack(), TrackSource.SourceCamera, ct);
        if (_screen is not null)
            _screenPublication = await PublishAsync(_screen.CreateTrack(), TrackSource.SourceScreenshare, ct);
        // Those already in the room raise no ParticipantConnected.
        foreach (var participant in room.RemoteParticipants.Values)
            OnRemoteParticipant(room, participant);
    }

    /// <summary>
    /// Ends the call: the session's ids are cleared first, so the server's notice of a requested leave
    /// is not taken for a kick; then every stream and track stops, the room disconnects, the gateway
    /// is told (unless the server ended it), and the participants, Kicked and Disconnected are raised.
    /// </summary>
    private async Task EndCallAsync(bool leaveGateway, bool kicked)
    {
        // Local copies let the teardown run after the fields are cleared. An EndCallAsync that
        // arrives later finds nothing to take and raises no events.
        string? channelId = _channelId;
        Room? room = _room;
        _channelId = null;
        _sessionId = null;
        _room = null;

        List<RtcParticipant> left;
        // Self is taken together with the remotes under _sync, so the Participants getter does not
        // see a half-cleared call.
        lock (_sync)
        {
            left = TakeRemotes();
            if (_self is not null)
                left.Add(_self);
            _self = null;
        }

        // Capture stops before the mic source it was built over is disposed, and playback stops
        // before its mixer is disposed.
        StopCapture();
        _playback?.Stop();
        _playback?.Dispose();
        _playback = null;
        _mixer?.Dispose();
        _mixer = null;
        // The publications are cleared without being unpublished. The room is disconnected below
        // instead.
        _micPublication = _cameraPublication = _screenPublication = null;
        if (_camera is not null)
        {
            await _camera.StopAsync();
            _camera.Dispose();
            _camera = null;
        }
        if (_screen is not null)
        {
            await _screen.StopAsync();
            _screen.Dispose();
            _screen = null;
        }
        _micTrack = null;
        _micSource?.Dispose();
        _micSource = null;

        // The room is null when the call ends during a reconnect, so there is nothing to
        // disconnect.
        if (room is not null)
            await room.DisconnectAsync();
        // leaveGateway is false for kicks and moves. A failed leave is only logged, so the local
        // teardown still finishes.
        if (leaveGateway && channelId is not null)
        {
            try
            {
                await _gateway.LeaveVoiceChannelAsync(channelId);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Leaving voice channel {ChannelId} on the server failed.", channelId);
            }
        }

        // Self is in the list after a completed join, so a non-empty list is the test for
        // Disconnected. An aborted join that recorded nobody raises no events at all.
        bool wasConnected = left.Count > 0;
        foreach (var participant in left)
            ParticipantLeft?.Invoke(participant);
        // Kicked comes after the ParticipantLeft events and before Disconnected.
        if (kicked)
            Kicked?.Invoke();
        if (wasConnected)
            Disconnected?.Invoke();
    }

    /// <summary>The server removed a session: when it is this one and no leave was asked for, a kick.</summary>
    private void OnVoiceParticipantLeft(VoiceParticipantLeftNotification notification) =>
        InBackground(async () =>
        {
            // Notices about other sessions are ignored here. Remote departures reach this service
            // through the room's ParticipantDisconnected instead.
            if (notification.SessionId == _sessionId)
                await EndCallAsync(leaveGateway: false, kicked: true);
        });

    /// <summary>The server moved this session: the call goes on in the new channel.</summary>
    private void OnVoiceMoved(VoiceMovedNotification notification) =>
        InBackground(async () =>
        {
            // The notice is ignored when it is for another session or when the target is already
            // the current channel. Otherwise the old call ends without a gateway leave, and a new
            // join request and a new room follow for the target channel.
            if (notification.SessionId != _sessionId || notification.ToChannelId == _channelId)
                return;
            await EndCallAsync(leaveGateway: false, kicked: false);
            // No token is used because nobody awaits this. A failed join undoes itself in
            // JoinCoreAsync, and the error is then logged by HandleLoggedAsync.
            await JoinCoreAsync(notification.ToChannelId, CancellationToken.None);
        });

    /// <summary>The media server dropped the room: reconnect on a refreshed token, else end the call.</summary>
    private void OnRoomDisconnected(Room room) =>
        InBackground(async () =>
        {
            // Only a disconnect of the current room during a call counts. A replaced room is
            // ignored, and so is a disconnect caused by EndCallAsync, which cleared _room and
            // _channelId before it disconnected.
            if (!ReferenceEquals(room, _room) || _channelId is not { } channelId)
                return;
            // Remote records and their streams are dropped because the new room announces everyone
            // again. Self and the local sources stay, so the call carries on.
            _room = null;
            List<RtcParticipant> left;
            lock (_sync)
                left = TakeRemotes();
            foreach (var participant in left)
                ParticipantLeft?.Invoke(participant);
            try
            {
                // Gets a new token for the same channel, and ConnectRoomAsync publishes the local
                // tracks again. If either step fails, the whole call ends and the gateway is told.
                await ConnectRoomAsync(await _gateway.RefreshVoiceTokenAsync(channelId), CancellationToken.None);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Reconnecting to voice channel {ChannelId} failed.", channelId);
                await EndCallAsync(leaveGateway: true, kicked: false);
            }
        });

    /// <summary>Drops every remote participant (under _sync) and returns them.</summary>
    private List<RtcParticipant> TakeRemotes()
    {
        // The list is copied before disposal so that callers can raise ParticipantLeft after
        // releasing _sync.
        List<RtcParticipant> taken = [.. _remotes.Values.Select(r => r.Participant)];
        foreach (var remote in _remotes.Values)
            DisposeRemote(remote);
        _remotes.Clear();
        return taken;
    }

    // ── microphone, deafen and volumes ───────────────────────────────────────

    public Task SetMicrophoneEnabledAsync(bool enabled, CancellationToken cancellationToken = default) =>
        LockedAsync(async () =>
        {
            // Outside a call only the flag changes, and it takes effect at the next join.
            if (_micEnabled == enabled)
                return;
            _micEnabled = enabled;
            if (_sessionId is null)
                return;
            if (enabled)
            {
                // Unmuting creates a new capture stream and publishes the same _micTrack again.
                // Muting closes the capture device and unpublishes, so nothing is sent while
                // muted.
                StartCapture();
                _micPublication = await PublishAsync(_micTrack!, TrackSource.SourceMicrophone, cancellationToken);
            }
            else
            {
                StopCapture();
                await UnpublishAsync(_micPublication, cancellationToken);
                _micPublication = null;
            }
            // The self record changes before the server is told. A failed report leaves the local
            // change in place.
            UpdateSelf(p => p with { IsMicMuted = !enabled });
            await ReportVoiceStateAsync(cancellationToken);
        }, cancellationToken);

    public Task SetDeafenedAsync(bool deafened, CancellationToken cancellationToken = default) =>
        LockedAsync(async () =>
        {
            if (_deafened == deafened)
                return;
            _deafened = deafened;
            // Deafening only zeroes playback. Capture and the mic publication are untouched, so
            // deafening on its own does not mute.
            if (_playback is not null)
                _playback.MasterVolume = PlaybackVolume;
            if (_sessionId is null)
                return;
            UpdateSelf(p => p with { IsDeafened = deafened });
            await ReportVoiceStateAsync(cancellationToken);
        }, cancellationToken);

    public Task SetMasterVolumeAsync(float volume, CancellationToken cancellationToken = default) =>
        LockedAsync(() =>
        {
            // Negative values become 0. There is no upper bound, so a value such as 1.5 passes
            // through unchanged.
            _masterVolume = Math.Max(0f, volume);
            if (_playback is not null)
                _playback.MasterVolume = PlaybackVolume;
            return Task.CompletedTask;
        }, cancellationToken);

    public Task SetParticipantVolumeAsync(string sessionId, float volume, CancellationToken cancellationToken = default)
    {
        // Runs under _sync only, without the semaphore, because it touches only participant
        // records and a remote stream's volume.
        volume = Math.Max(0f, volume);
        RtcParticipant? changed = null;
        lock (_sync)
        {
            // Stored even for an unknown session, so GetRemote applies the volume when that
            // session appears later.
            _volumes[sessionId] = volume;
            if (_remotes.TryGetValue(sessionId, out var remote))
            {
                if (remote.Audio is not null)
                    remote.Audio.Volume = volume;
                // The record is replaced, and the same copy is raised once _sync is released.
                changed = remote.Participant = remote.Participant with { LocalVolume = volume };
            }
        }
        if (changed is not null)
            ParticipantStateChanged?.Invoke(changed);
        return Task.CompletedTask;
    }

    /// <summary>1 (unchanged) for a session whose volume was never set.</summary>
    public float GetParticipantVolume(string sessionId)
    {
        // Reads the stored value, not the participant record, so it also answers for sessions that
        // are not currently present.
        lock (_sync)
            return _volumes.GetValueOrDefault(sessionId, 1f);
    }

    // ── devices and input processing ─────────────────────────────────────────

    public Task SetInputDeviceAsync(AudioDeviceInfo device, CancellationToken cancellationToken = default) =>
        LockedAsync(() =>
        {
            // Throws ArgumentException for an index that is not in the current input list, before
            // anything changes.
            CheckDevice(device, InputDevices);
            _inputDevice = device.Index;
            // A running capture is recreated on the new device. When muted or outside a call there
            // is no capture, and only the index is stored.
            if (_capture is not null)
            {
                StopCapture();
                StartCapture();
            }
            // A running monitor is rebuilt as well, because it reads from the input device.
            RestartMonitor();
            return Task.CompletedTask;
        }, cancellationToken);

    public Task SetOutputDeviceAsync(AudioDeviceInfo device, CancellationToken cancellationToken = default) =>
        LockedAsync(() =>
        {
            CheckDevice(device, OutputDevices);
            _outputDevice = device.Index;
            // Playback is recreated over the same mixer, so remote streams already in it keep
            // playing on the new device. _mixer and _playback are created and cleared together, so
            // the mixer exists here.
            if (_playback is not null)
            {
                _playback.Stop();
                _playback.Dispose();
                _playback = new PortAudioPlaybackStream(_outputDevice, _mixer!) { MasterVolume = PlaybackVolume };
            }
            RestartMonitor();
            return Task.CompletedTask;
        }, cancellationToken);

    public Task SetNoiseSuppressedAsync(bool enabled, CancellationToken cancellationToken = default) =>
        LockedAsync(() =>
        {
            // Stored for streams created later, and pushed to any running capture and monitor.
            _noiseSuppressed = enabled;
            if (_capture is not null)
                _capture.NoiseSuppression = enabled;
            if (_monitor is not null)
                _monitor.NoiseSuppression = enabled;
            return Task.CompletedTask;
        }, cancellationToken);

    public Task SetGateThresholdAsync(float threshold, CancellationToken cancellationToken = default) =>
        LockedAsync(() =>
        {
            // Clamped to 0..1. For example, 1.5 becomes 1 and -0.2 becomes 0.
            _gateThreshold = Math.Clamp(threshold, 0f, 1f);
            if (_capture is not null)
                _capture.GateThreshold = _gateThreshold;
            if (_monitor is not null)
                _monitor.GateThreshold = _gateThreshold;
            return Task.CompletedTask;
        }, cancellationToken);

    /// <summary>Plays the input device on the output device with the call's denoise and gate, in a call or not.</summary>
    public Task StartMonitorAsync(CancellationToken cancellationToken = default) =>
        LockedAsync(() =>
        {
            // A second start does nothing while a monitor exists. The settings are copied at
            // creation, and the setters push later changes.
            _monitor ??= new PortAudioLoopbackStream(_inputDevice, _outputDevice)
            {
                GateThreshold = _gateThreshold,
                NoiseSuppression = _noiseSuppressed,
            };
            return Task.CompletedTask;
        }, cancellationToken);

    public Task StopMonitorAsync(CancellationToken cancellationToken = default) =>
        LockedAsync(() =>
        {
            StopMonitor();
            return Task.CompletedTask;
        }, cancellationToken);

    /// <summary>
    /// Needs _micSource, which exists only from JoinCoreAsync to EndCallAsync. The callers reach
    /// this only within that span.
    /// </summary>
    private void StartCapture() =>
        _capture = new PortAudioCaptureStream(_inputDevice, _micSource!)
        {
            GateThreshold = _gateThreshold,
            NoiseSuppression = _noiseSuppressed,
        };

    private void StopCapture()
    {
        _capture?.Stop();
        _capture?.Dispose();
        _capture = null;
    }

    private void StopMonitor()
    {
        _monitor?.Stop();
        _monitor?.Dispose();
        _monitor = null;
    }

    private void RestartMonitor()
    {
        // Only a running monitor is rebuilt, so changing a device never starts one.
        if (_monitor is null)
            return;
        StopMonitor();
        _monitor = new PortAudioLoopbackStream(_inputDevice, _outputDevice)
        {
            GateThreshold = _gateThreshold,
            NoiseSuppression = _noiseSuppressed,
        };
    }

    private static List<AudioDeviceInfo> ListDevices(Func<DeviceInfo, int> channels) =>
        [.. Enumerable.Range(0, PortAudio.DeviceCount)
            .Select(i => (Index: i, Info: PortAudio.GetDeviceInfo(i)))
            .Where(d => channels(d.Info) > 0)
            .Select(d => new AudioDeviceInfo(d.Index, d.Info.name))];

    /// <summary>
    /// Compares indices only. The name appears only in the error message.
    /// </summary>
    private static void CheckDevice(AudioDeviceInfo device, IReadOnlyList<AudioDeviceInfo> devices)
    {
        if (!devices.Any(d => d.Index == device.Index))
            throw new ArgumentException($"'{device.Name}' ({device.Index}) is not a device of that kind.", nameof(device));
    }

    // ── camera and screen share ──────────────────────────────────────────────

    public Task SetCameraEnabledAsync(bool enabled, CancellationToken cancellationToken = default) =>
        LockedAsync(async () =>
        {
            // A request that matches the current state does nothing.
            if (enabled == (_camera is not null))
                return;
            if (enabled)
            {
                RequireCall();
                // The first camera, in its largest mode up to 1280x720 (its first mode when none fits).
                var descriptor = new CaptureDevices().EnumerateDescriptors().FirstOrDefault(d => d.Characteristics.Length > 0)
                    ?? throw new InvalidOperationException("No camera found.");
                // Example: modes 1920x1080, 1280x720 and 640x480 leave 1280x720 and 640x480.
                // 1280x720 wins on area, 921600 against 307200.
                var characteristics = descriptor.Characteristics
                    .Where(c => c.Width <= MaxCameraWidth && c.Height <= MaxCameraHeight)
                    .DefaultIfEmpty(descriptor.Characteristics[0])
                    .MaxBy(c => c.Width * c.Height)!;
                var camera = new CameraVideoSource(descriptor, characteristics);
                // Opening is awaited so that a camera that fails to open is disposed here and
                // never stored.
                try { await camera.Opening; }
                catch { camera.Dispose(); throw; }
                _camera = camera;
                _cameraPublication = await PublishAsync(_camera.CreateTrack(), TrackSource.SourceCamera, cancellationToken);
            }
            else
            {
                // The track is unpublished before its source is stopped and disposed.
                await UnpublishAsync(_cameraPublication, cancellationToken);
                _cameraPublication = null;
                await _camera!.StopAsync();
                _camera.Dispose();
                _camera = null;
            }
            // Camera changes update the self record but are not reported to the server. The
            // reported state carries only mute, deafen and screen sharing.
            UpdateSelf(p => p with { HasCamera = enabled });
        }, cancellationToken);

    public Task SetScreenShareEnabledAsync(bool enabled, string? parentWindowHandle = null, CancellationToken cancellationToken = default) =>
        LockedAsync(async () =>
        {
            if (enabled == (_screen is not null))
                return;
            if (enabled)
            {
                RequireCall();
                // parentWindowHandle goes to the factory together with the fixed rate of 30 frames
                // per second.
                var source = await ScreenCaptureFactory.CreateCaptureSourceAsync(
                    ScreenShareFramerate, null, null, parentWindowHandle, cancellationToken, _logger);
                // _screen is set before the Stopped handler is attached, so that the handler can
                // recognise this source.
                _screen = source;
                // The source can end on its own. When it does, the handler queues the same
                // teardown as disabling.
                source.Stopped += () => OnScreenShareSourceStopped(source);
                _screenPublication = await PublishAsync(source.CreateTrack(), TrackSource.SourceScreenshare, cancellationToken);
            }
            else
            {
                await StopScreenShareAsync(cancellationToken);
            }
            UpdateSelf(p => p with { IsScreenSharing = enabled });
            await ReportVoiceStateAsync(cancellationToken);
        }, cancellationToken);

    private void OnScreenShareSourceStopped(IScreenCaptureSource source) =>
        InBackground(async () =>
        {
            // A stop from a source that was already turned off or replaced is ignored, because the
            // disable path has already torn it down.
            if (!ReferenceEquals(source, _screen))
                return;
            await StopScreenShareAsync(CancellationToken.None);
            UpdateSelf(p => p with { IsScreenSharing = false });
            await ReportVoiceStateAsync(CancellationToken.None);
            // Raised only when the source ended the share itself, not after
            // SetScreenShareEnabledAsync(false).
            ScreenShareStopped?.Invoke();
        });

    private async Task StopScreenShareAsync(CancellationToken ct)
    {
        await UnpublishAsync(_screenPublication, ct);
        _screenPublication = null;
        await _screen!.StopAsync();
        _screen.Dispose();
        _screen = null;
    }

    /// <summary>
    /// Read without a lock. The value is null outside a call or while the camera is off.
    /// </summary>
    public IVideoSource? GetLocalCameraSource() => _camera;

    public IVideoSource? GetLocalScreenShareSource() => _screen;

    /// <summary>This session's own id gives the local camera.</summary>
    public IVideoSource? GetParticipantCameraSource(string sessionId)
    {
        // Outside a call _sessionId is null, so any id falls through to the remote records.
        if (sessionId == _sessionId)
            return _camera;
        lock (_sync)
            return _remotes.GetValueOrDefault(sessionId)?.Camera;
    }

    /// <summary>This session's own id gives the local screen share.</summary>
    public IVideoSource? GetParticipantScreenShareSource(string sessionId)
    {
        if (sessionId == _sessionId)
            return _screen;
        lock (_sync)
            return _remotes.GetValueOrDefault(sessionId)?.Screen;
    }

    private void RequireCall()
    {
        // Tests the room rather than the session, so turning on the camera or screen share also
        // throws during a reconnect.
        if (_room is null)
            throw new InvalidOperationException("Not in a voice channel.");
    }

    // ── remote participants (LiveKit identities are session ids) ─────────────

    private void OnRemoteParticipant(Room room, RemoteParticipant participant)
    {
        // Events from any room other than the current one are dropped.
        if (!ReferenceEquals(room, _room))
            return;
        RtcParticipant? joined;
        lock (_sync)
            GetRemote(participant.Identity, out joined);
        if (joined is not null)
            ParticipantJoined?.Invoke(joined);
    }

    private void OnParticipantDisconnected(Room room, RemoteParticipant participant)
    {
        Remote? remote;
        lock (_sync)
        {
            // Unknown sessions and stale rooms return without raising anything.
            if (!ReferenceEquals(room, _room) || !_remotes.Remove(participant.Identity, out remote))
                return;
            DisposeRemote(remote);
        }
        // Removal events go out after the adapters are disposed, carrying the participant's last
        // state. ParticipantLeft comes last.
        if (remote.Camera is not null)
            CameraTrackRemoved?.Invoke(remote.Participant, remote.Camera);
        if (remote.Screen is not null)
            ScreenShareTrackRemoved?.Invoke(remote.Participant, remote.Screen);
        ParticipantLeft?.Invoke(remote.Participant);
    }

    private void OnTrackSubscribed(Room room, RemoteTrack track, RemoteTrackPublication publication, RemoteParticipant participant)
    {
        if (!ReferenceEquals(room, _room))
            return;
        RtcParticipant? joined;
        RtcParticipant state;
        RemoteVideoSourceAdapter? video = null;
        lock (_sync)
        {
            // A track can arrive before ParticipantConnected. In that case the record is made here
            // and announced as joined.
            var remote = GetRemote(participant.Identity, out joined);
            if (track.Kind == TrackKind.KindAudio)
            {
                remote.Audio?.Dispose();
                // The stream starts at the record's LocalVolume, which GetRemote took from
                // _volumes, so a preset volume applies from the first frame.
                remote.Audio = new VolumedAudioStream(AudioStream.FromTrack(track, SampleRate, Channels), remote.Participant.LocalVolume);
                _mixer?.AddStream(remote.Audio);
                // A remote's mute flag follows audio subscription: a subscribed audio track marks
                // the participant as unmuted.
                remote.Participant = remote.Participant with { IsMicMuted = false };
            }
            else if (publication.Source == TrackSource.SourceScreenshare)
            {
                remote.Screen?.Dispose();
                remote.Screen = video = new RemoteVideoSourceAdapter(track);
                remote.Participant = remote.Participant with { IsScreenSharing = true };
            }
            else
            {
                // Any video track that is not a screen share is treated as the camera.
                remote.Camera?.Dispose();
                remote.Camera = video = new RemoteVideoSourceAdapter(track);
                remote.Participant = remote.Participant with { HasCamera = true };
            }
            state = remote.Participant;
        }
        // ParticipantJoined comes first when the record is new, then the track event with the
        // updated state, then the general state change.
        if (joined is not null)
            ParticipantJoined?.Invoke(joined);
        if (video is not null)
            (publication.Source == TrackSource.SourceScreenshare ? ScreenShareTrackAdded : CameraTrackAdded)?.Invoke(state, video);
        ParticipantStateChanged?.Invoke(state);
    }

    private void OnTrackUnsubscribed(Room room, RemoteTrackPublication publication, RemoteParticipant participant)
    {
        RtcParticipant state;
        RemoteVideoSourceAdapter? camera = null, screen = null;
        lock (_sync)
        {
            if (!ReferenceEquals(room, _room) || !_remotes.TryGetValue(participant.Identity, out var remote))
                return;
            // Only the publication's source decides which slot is cleared. If that slot is already
            // empty, the current state is raised again unchanged.
            if (publication.Source == TrackSource.SourceMicrophone && remote.Audio is not null)
            {
                _mixer?.RemoveStream(remote.Audio);
                remote.Audio.Dispose();
                remote.Audio = null;
                remote.Participant = remote.Participant with { IsMicMuted = true };
            }
            else if (publication.Source == TrackSource.SourceScreenshare && remote.Screen is not null)
            {
                (screen, remote.Screen) = (remote.Screen, null);
                // The adapter is taken out under _sync and disposed. It is still passed to the
                // removal event after _sync is released.
                screen.Dispose();
                remote.Participant = remote.Participant with { IsScreenSharing = false };
            }
            else if (publication.Source == TrackSource.SourceCamera && remote.Camera is not null)
            {
                (camera, remote.Camera) = (remote.Camera, null);
                camera.Dispose();
                remote.Participant = remote.Participant with { HasCamera = false };
            }
            state = remote.Participant;
        }
        if (camera is not null)
            CameraTrackRemoved?.Invoke(state, camera);
        if (screen is not null)
            ScreenShareTrackRemoved?.Invoke(state, screen);
        ParticipantStateChanged?.Invoke(state);
    }

    private void OnActiveSpeakersChanged(Room room, IReadOnlyList<Participant> speakers)
    {
        // Identities are matched against session ids, this session's own included.
        var speaking = speakers.Select(s => s.Identity).ToHashSet();
        var changed = new List<RtcParticipant>();
        lock (_sync)
        {
            if (!ReferenceEquals(room, _room))
                return;
            // Only flags that differ are flipped. Example: with A speaking and B silent, the set
            // {B} changes both, while the set {A} raises nothing.
            foreach (var remote in _remotes.Values.Where(r => r.Participant.IsSpeaking != speaking.Contains(r.Participant.SessionId)))
                changed.Add(remote.Participant = remote.Participant with { IsSpeaking = !remote.Participant.IsSpeaking });
            if (_self is { } self && self.IsSpeaking != speaking.Contains(self.SessionId))
                changed.Add(_self = self with { IsSpeaking = !self.IsSpeaking });
        }
        foreach (var participant in changed)
            ParticipantStateChanged?.Invoke(participant);
    }

    /// <summary>The remote record of a session, made (and returned as joined) when it is new. Holds _sync.</summary>
    private Remote GetRemote(string sessionId, out RtcParticipant? joined)
    {
        joined = null;
        if (_remotes.TryGetValue(sessionId, out var remote))
            return remote;
        // A new record gets its UserSub from the gateway, or an empty string, and the stored
        // volume, or 1.
        remote = new Remote(new RtcParticipant(sessionId, ResolveUserSub(sessionId), false, true, false, false, false,
            _volumes.GetValueOrDefault(sessionId, 1f)));
        _remotes[sessionId] = remote;
        joined = remote.Participant;
        return remote;
    }

    private void DisposeRemote(Remote remote)
    {
        // The stream is removed from the mixer before it is disposed, so the mixer no longer holds
        // it.
        if (remote.Audio is not null)
        {
            _mixer?.RemoveStream(remote.Audio);
            remote.Audio.Dispose();
        }
        remote.Camera?.Dispose();
        remote.Screen?.Dispose();
    }

    // ── helpers ──────────────────────────────────────────────────────────────

    private string ResolveUserSub(string sessionId) =>
        _channelId is { } channelId ? _gateway.ResolveUserSub(channelId, sessionId) ?? string.Empty : string.Empty;

    /// <summary>Changes this session's own record (resolving its user if still unknown) and raises the change.</summary>
    private void UpdateSelf(Func<RtcParticipant, RtcParticipant> change)
    {
        RtcParticipant updated;
        lock (_sync)
        {
            if (_self is null)
                return;
            updated = change(_self);
            if (updated.UserSub.Length == 0)
                updated = updated with { UserSub = ResolveUserSub(updated.SessionId) };
            _self = updated;
        }
        ParticipantStateChanged?.Invoke(updated);
    }

    private Task<LocalTrackPublication> PublishAsync(Track track, TrackSource source, CancellationToken ct) =>
        _room!.LocalParticipant!.PublishTrackAsync(track, new TrackPublishOptions { Source = source }, ct);

    private async Task UnpublishAsync(LocalTrackPublication? publication, CancellationToken ct)
    {
        // Does nothing when there is no publication or no room.
        if (publication is not null && _room?.LocalParticipant is { } local)
            await local.UnpublishTrackAsync(publication.Sid, ct);
    }

    /// <summary>Sends the voice state to the server; a failure is logged and the local change stays.</summary>
    private async Task ReportVoiceStateAsync(CancellationToken ct)
    {
        // Skipped outside a call. The flags are read when the report is sent, so they include
        // every change made so far.
        if (_updateVoiceState is null || _sessionId is null)
            return;
        try
        {
            await _updateVoiceState(!_micEnabled, _deafened, _screen is not null, ct);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Sending the voice state failed.");
        }
    }

    private async Task LockedAsync(Func<Task> action, CancellationToken ct)
    {
        // WaitAsync takes the token, so cancellation while queued throws without running the
        // action. Once the lock is held, the finally block releases it even when the action
        // throws.
        await _lock.WaitAsync(ct);
        try
        {
            await action();
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Handles a gateway or room event under the lock. It queues for the lock at once, so events are
    /// handled in the order they came; nobody awaits it, so errors are logged.
    /// </summary>
    private void InBackground(Func<Task> action) => _ = HandleLoggedAsync(action);

    private async Task HandleLoggedAsync(Func<Task> action)
    {
        try
        {
            // Waits with no token, so a queued event still runs once the lock is free.
            await LockedAsync(action, CancellationToken.None);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Voice call update failed.");
        }
    }

    public void Dispose()
    {
        // Unsubscribing first stops new gateway events from queueing behind the leave.
        _gateway.VoiceParticipantLeft -= OnVoiceParticipantLeft;
        _gateway.VoiceMoved -= OnVoiceMoved;
        // On the thread pool, so a caller's synchronisation context cannot block the leave.
        Task.Run(() => LeaveAsync()).GetAwaiter().GetResult();
        // The monitor, which outlives calls, is stopped after the leave and before PortAudio is
        // terminated.
        StopMonitor();
        PortAudio.Terminate();
    }
}
