using System.Runtime.InteropServices;
using Evlatia.Charon.Client.Models;
using Evlatia.Charon.Client.Rtc;
using Evlatia.Charon.Client.Rtc.Internal.Audio;
using Evlatia.Charon.Client.Rtc.Internal.Video.Camera;
using Evlatia.Charon.Client.Rtc.Internal.Video.ScreenCapture;
using FlashCap;
using LiveKit.Rtc;
using PortAudioSharp;
using Xunit;

namespace Pnyx.Tests.Rtc;

/// <summary>
/// The call service over a fake gateway and the device stand-ins. One class, so its tests run one
/// after another: the PortAudio stand-in's input and output hooks are static.
/// </summary>
public sealed class RtcServiceTests : IDisposable
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

    private static CancellationToken Cancel => TestContext.Current.CancellationToken;

    private readonly FakeGateway _gateway = new();
    private readonly List<(bool Muted, bool Deafened, bool Sharing)> _reported = [];
    private readonly RtcService _rtc;

    public RtcServiceTests() =>
        _rtc = new RtcService(_gateway, updateVoiceState: (muted, deafened, sharing, _) =>
        {
            _reported.Add((muted, deafened, sharing));
            return Task.CompletedTask;
        });

    public void Dispose()
    {
        _rtc.Dispose();
        PortAudio.InputSignal = null;
        PortAudio.OutputSink = null;
        CaptureDevice.Scene = null;
    }

    [Fact]
    public async Task Join_and_leave_raise_connected_and_disconnected()
    {
        int connected = 0, disconnected = 0, kicked = 0;
        _rtc.Connected += () => connected++;
        _rtc.Disconnected += () => disconnected++;
        _rtc.Kicked += () => kicked++;

        await _rtc.JoinAsync("voice-1", Cancel);
        Assert.Equal((1, true, "voice-1"), (connected, _rtc.IsConnected, _rtc.CurrentChannelId));
        var self = Assert.Single(_rtc.Participants);
        Assert.Equal(("s1", "user-1"), (self.SessionId, self.UserSub));

        await _rtc.LeaveAsync(Cancel);
        // The gateway reports this session's own leave too: that is no kick.
        await _rtc.SetMasterVolumeAsync(1f, Cancel);
        Assert.Equal((1, 0, false, null), (disconnected, kicked, _rtc.IsConnected, _rtc.CurrentChannelId));
        Assert.Equal(["voice-1"], _gateway.Leaves);
        Assert.Empty(_rtc.Participants);
    }

    [Fact]
    public async Task Microphone_off_stops_capture_and_mute_and_deafen_reach_the_server()
    {
        int callbacks = 0;
        PortAudio.InputSignal = _ => Interlocked.Increment(ref callbacks);
        await _rtc.JoinAsync("voice-1", Cancel);
        await WaitUntil(() => Volatile.Read(ref callbacks) > 0);

        await _rtc.SetMicrophoneEnabledAsync(false, Cancel);
        int stoppedAt = Volatile.Read(ref callbacks);
        await Task.Delay(50, Cancel);
        Assert.Equal((false, stoppedAt), (_rtc.IsCapturing, Volatile.Read(ref callbacks)));

        await _rtc.SetMicrophoneEnabledAsync(true, Cancel);
        await WaitUntil(() => Volatile.Read(ref callbacks) > stoppedAt);
        await _rtc.SetDeafenedAsync(true, Cancel);
        Assert.Equal([(true, false, false), (false, false, false), (false, true, false)], _reported);
        Assert.True(Assert.Single(_rtc.Participants).IsDeafened);

        // Muted before joining: the join says so and nothing is captured.
        await _rtc.LeaveAsync(Cancel);
        await _rtc.SetMicrophoneEnabledAsync(false, Cancel);
        await _rtc.JoinAsync("voice-1", Cancel);
        Assert.Equal((true, true, false), (_gateway.LastJoin.Muted, _gateway.LastJoin.Deafened, _rtc.IsCapturing));
    }

    [Fact]
    public async Task Volumes_are_kept_and_devices_are_listed_and_chosen()
    {
        int callbacks = 0;
        PortAudio.InputSignal = _ => Interlocked.Increment(ref callbacks);
        await _rtc.JoinAsync("voice-1", Cancel);

        await _rtc.SetMasterVolumeAsync(-1f, Cancel);
        Assert.Equal(0f, _rtc.MasterVolume);
        await _rtc.SetMasterVolumeAsync(0.5f, Cancel);
        await _rtc.SetParticipantVolumeAsync("s9", 0.25f, Cancel);
        Assert.Equal((0.5f, 0.25f, 1f), (_rtc.MasterVolume, _rtc.GetParticipantVolume("s9"), _rtc.GetParticipantVolume("s8")));

        var microphone = Assert.Single(_rtc.InputDevices);
        var speakers = Assert.Single(_rtc.OutputDevices);
        await _rtc.SetInputDeviceAsync(microphone, Cancel);
        await _rtc.SetOutputDeviceAsync(speakers, Cancel);
        int reopenedAt = Volatile.Read(ref callbacks);
        await WaitUntil(() => Volatile.Read(ref callbacks) > reopenedAt);
        Assert.True(_rtc.IsCapturing);
        await Assert.ThrowsAsync<ArgumentException>(() => _rtc.SetInputDeviceAsync(speakers, Cancel));
        await Assert.ThrowsAsync<ArgumentException>(() => _rtc.SetOutputDeviceAsync(microphone, Cancel));
    }

    [Fact]
    public async Task Input_level_gate_threshold_noise_suppression_and_monitor()
    {
        // A constant amplitude of 3277 is an RMS of 0.1 of full scale.
        PortAudio.InputSignal = samples => Array.Fill(samples, (short)3277);
        await _rtc.StartMonitorAsync(Cancel);
        await WaitUntil(() => _rtc.InputLevel > 0f);
        Assert.Equal(0.1f, _rtc.InputLevel, 0.001f);
        await _rtc.StopMonitorAsync(Cancel);
        Assert.Equal((false, 0f), (_rtc.IsMonitoring, _rtc.InputLevel));

        await _rtc.SetNoiseSuppressedAsync(true, Cancel);
        await _rtc.JoinAsync("voice-1", Cancel);
        await WaitUntil(() => _rtc.InputLevel > 0f);
        Assert.Equal((true, 0.1f), (_rtc.IsNoiseSuppressed, MathF.Round(_rtc.InputLevel, 3)));

        await _rtc.SetGateThresholdAsync(1.5f, Cancel);
        Assert.Equal(1f, _rtc.GateThreshold);
        await _rtc.SetGateThresholdAsync(-0.5f, Cancel);
        Assert.Equal(0f, _rtc.GateThreshold);
        await _rtc.SetGateThresholdAsync(0.05f, Cancel);
        Assert.Equal(0.05f, _rtc.GateThreshold);
    }

    [Fact]
    public async Task Camera_source_delivers_top_down_RGB_frames_of_the_camera_size()
    {
        // The camera sees a red top-left pixel and a blue bottom-right one.
        CaptureDevice.Scene = pixels => (pixels[0], pixels[^1]) = (255, 255);
        await Assert.ThrowsAsync<InvalidOperationException>(() => _rtc.SetCameraEnabledAsync(true, Cancel));
        await _rtc.JoinAsync("voice-1", Cancel);
        await _rtc.SetCameraEnabledAsync(true, Cancel);
        var source = _rtc.GetLocalCameraSource()!;
        var arrived = new TaskCompletionSource<RtcVideoFrame>(TaskCreationOptions.RunContinuationsAsynchronously);
        source.FrameAvailable += frame => arrived.TrySetResult(frame);

        var frame = await arrived.Task.WaitAsync(Timeout, Cancel);
        Assert.Equal((640, 480, 640 * 480 * 3, RtcVideoFormat.Rgb24), (frame.Width, frame.Height, frame.Data.Length, frame.Format));
        Assert.Equal([255, 0, 0, 0, 0, 0, 0, 0, 255], [.. frame.Data[..3], .. frame.Data[3..6], .. frame.Data[^3..]]);
        Assert.Same(source, _rtc.GetParticipantCameraSource("s1"));
        Assert.True(Assert.Single(_rtc.Participants).HasCamera);

        await _rtc.SetCameraEnabledAsync(false, Cancel);
        Assert.Equal((false, null), (_rtc.IsCameraEnabled, _rtc.GetLocalCameraSource()));
    }

    [Fact]
    public async Task A_camera_busy_elsewhere_fails_to_turn_on_and_stays_off()
    {
        var descriptor = new CaptureDevices().EnumerateDescriptors().Single();
        using var other = await descriptor.OpenAsync(descriptor.Characteristics[0], TranscodeFormats.Auto, _ => { }, Cancel);
        await other.StartAsync(Cancel);
        await _rtc.JoinAsync("voice-1", Cancel);

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => _rtc.SetCameraEnabledAsync(true, Cancel));
        Assert.Equal("The camera is busy.", error.Message);
        Assert.False(_rtc.IsCameraEnabled || Assert.Single(_rtc.Participants).HasCamera);
        await other.StopAsync(Cancel);
        await _rtc.SetCameraEnabledAsync(true, Cancel);
        Assert.True(_rtc.IsCameraEnabled);
    }

    [Fact]
    public async Task A_camera_stopped_or_disposed_before_it_opened_gives_no_frames()
    {
        var descriptor = new CaptureDevices().EnumerateDescriptors().Single();
        int frames = 0;
        var stopped = new CameraVideoSource(descriptor, descriptor.Characteristics[0]);
        stopped.FrameAvailable += _ => Interlocked.Increment(ref frames);
        await stopped.StopAsync();
        var disposed = new CameraVideoSource(descriptor, descriptor.Characteristics[0]);
        disposed.FrameAvailable += _ => Interlocked.Increment(ref frames);
        disposed.Dispose();

        await Task.Delay(300, Cancel);
        Assert.Equal(0, frames);
        stopped.Dispose();
    }

    [Fact]
    public async Task Removal_by_the_server_is_a_kick_that_ends_the_call()
    {
        var kicked = Signal(handler => _rtc.Kicked += handler);
        var disconnected = Signal(handler => _rtc.Disconnected += handler);
        await _rtc.JoinAsync("voice-1", Cancel);

        _gateway.RaiseLeft("voice-1", "another-session");
        await _rtc.SetMasterVolumeAsync(1f, Cancel);
        Assert.True(_rtc.IsConnected);

        _gateway.RaiseLeft("voice-1", "s1");
        await Task.WhenAll(kicked, disconnected).WaitAsync(Timeout, Cancel);
        Assert.Equal((false, false), (_rtc.IsConnected, _rtc.IsCapturing));
        Assert.Empty(_gateway.Leaves);
    }

    [Fact]
    public async Task A_move_by_the_server_rejoins_in_the_new_channel()
    {
        await _rtc.JoinAsync("voice-1", Cancel);
        _gateway.RaiseMoved("s1", "voice-1", "voice-2");
        await WaitUntil(() => _rtc.CurrentChannelId == "voice-2" && _rtc.IsConnected);
        Assert.Equal(["voice-1", "voice-2"], _gateway.Joins);
        Assert.Equal("s2", Assert.Single(_rtc.Participants).SessionId);
        Assert.Empty(_gateway.Leaves);
    }

    [Fact]
    public async Task Gate_holds_15_frames_below_threshold_then_fades_out_over_8()
    {
        int callback = 0;
        PortAudio.InputSignal = samples => Array.Fill(samples, Interlocked.Increment(ref callback) <= 5 ? (short)10000 : (short)1000);
        using var source = new AudioSource(48000, 1);
        using var sent = AudioStream.FromTrack(LocalAudioTrack.CreateAudioTrack("microphone", source));
        using var capture = new PortAudioCaptureStream(PortAudio.DefaultInputDevice, source) { GateThreshold = 0.1f };

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(Cancel);
        cts.CancelAfter(Timeout);
        var firstSamples = new List<short>();
        while (firstSamples.Count < 32)
            firstSamples.Add((await sent.ReadAsync(cts.Token))!.Frame.DataMutable[0]);
        capture.Stop();

        short[] expected = [.. Enumerable.Repeat((short)10000, 5), .. Enumerable.Repeat((short)1000, 15),
            875, 750, 625, 500, 375, 250, 125, 0, 0, 0, 0, 0];
        Assert.Equal(expected, firstSamples);
    }

    [Theory]
    [InlineData(1f, 1f, 1000, 1000)]
    [InlineData(0.5f, 1f, 1000, 500)]
    [InlineData(1f, 0.25f, 1000, 250)]
    [InlineData(3f, 1f, 20000, 32767)]
    [InlineData(1f, 2f, -20000, -32768)]
    public async Task Participant_and_master_volume_scale_and_clamp_what_is_played(float participant, float master, short sample, short expected)
    {
        var played = new TaskCompletionSource<short>(TaskCreationOptions.RunContinuationsAsynchronously);
        PortAudio.OutputSink = samples => { if (samples[0] != 0) played.TrySetResult(samples[0]); };
        using var source = new AudioSource(48000, 1);
        using var remote = new VolumedAudioStream(AudioStream.FromTrack(LocalAudioTrack.CreateAudioTrack("remote", source)), participant);
        using var mixer = new AudioMixer(48000, 1, 480);
        mixer.AddStream(remote);
        using var playback = new PortAudioPlaybackStream(PortAudio.DefaultOutputDevice, mixer) { MasterVolume = master };

        var data = new byte[960];
        MemoryMarshal.Cast<byte, short>(data.AsSpan()).Fill(sample);
        source.CaptureFrame(new AudioFrame(data, 48000, 1, 480));
        Assert.Equal(expected, await played.Task.WaitAsync(Timeout, Cancel));
        playback.Stop();
    }

    [Fact]
    public async Task Screen_share_captures_the_X11_screen_and_tells_the_server()
    {
        Assert.True(Environment.GetEnvironmentVariable("DISPLAY") is { Length: > 0 },
            "DISPLAY is unset: run the tests under xvfb-run -a -s \"-screen 0 1280x1024x24\".");
        nint display = XOpenDisplay(null);
        Assert.NotEqual(0, display);
        int screen = XDefaultScreen(display), width = XDisplayWidth(display, screen), height = XDisplayHeight(display, screen);
        nint gc = XDefaultGC(display, screen);
        XSetForeground(display, gc, 0xFF0000);
        XFillRectangle(display, XDefaultRootWindow(display), gc, 100, 100, 200, 200);
        // Held open to the end: Xvfb resets, clearing the drawing, when its last client leaves.
        XSync(display, false);

        await _rtc.JoinAsync("voice-1", Cancel);
        await _rtc.SetScreenShareEnabledAsync(true, cancellationToken: Cancel);
        var source = Assert.IsType<X11ScreenCaptureSource>(_rtc.GetLocalScreenShareSource());
        var arrived = new TaskCompletionSource<RtcVideoFrame>(TaskCreationOptions.RunContinuationsAsynchronously);
        source.FrameAvailable += frame => arrived.TrySetResult(frame);
        var frame = await arrived.Task.WaitAsync(Timeout, Cancel);
        Assert.Equal((width, height, width * height * 4), (frame.Width, frame.Height, frame.Data.Length));
        int inside = (200 * width + 200) * 4, outside = (50 * width + 50) * 4;
        Assert.Equal([255, 0, 0], frame.Data[inside..(inside + 3)]);
        Assert.NotEqual([255, 0, 0], frame.Data[outside..(outside + 3)]);
        Assert.True(_rtc.IsScreenSharing && Assert.Single(_rtc.Participants).IsScreenSharing);

        await _rtc.SetScreenShareEnabledAsync(false, cancellationToken: Cancel);
        Assert.Equal((false, null), (_rtc.IsScreenSharing, _rtc.GetLocalScreenShareSource()));
        Assert.Equal([(false, false, true), (false, false, false)], _reported);

        // Scaled, each frame keeps its own pixels; Dispose waits for the frame being handed on.
        var scaled = new X11ScreenCaptureSource(30, 320, 256);
        var frames = new List<byte[]>();
        var second = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        bool handing = false;
        scaled.FrameAvailable += frame =>
        {
            frames.Add(frame.Data);
            if (frames.Count != 2)
                return;
            handing = true;
            second.TrySetResult();
            Thread.Sleep(200);
            handing = false;
        };
        await second.Task.WaitAsync(Timeout, Cancel);
        scaled.Dispose();
        Assert.False(handing);
        Assert.NotSame(frames[0], frames[1]);
        XCloseDisplay(display);
    }

    [DllImport("libX11")] private static extern nint XOpenDisplay(string? name);
    [DllImport("libX11")] private static extern int XDefaultScreen(nint display);
    [DllImport("libX11")] private static extern int XDisplayWidth(nint display, int screen);
    [DllImport("libX11")] private static extern int XDisplayHeight(nint display, int screen);
    [DllImport("libX11")] private static extern nint XDefaultGC(nint display, int screen);
    [DllImport("libX11")] private static extern nint XDefaultRootWindow(nint display);
    [DllImport("libX11")] private static extern int XSetForeground(nint display, nint gc, nuint pixel);
    [DllImport("libX11")] private static extern int XFillRectangle(nint display, nint drawable, nint gc, int x, int y, uint w, uint h);
    [DllImport("libX11")] private static extern int XSync(nint display, bool discard);
    [DllImport("libX11")] private static extern int XCloseDisplay(nint display);

    private static Task Signal(Action<Action> subscribe)
    {
        var raised = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        subscribe(() => raised.TrySetResult());
        return raised.Task;
    }

    private static async Task WaitUntil(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow + Timeout;
        while (!condition())
        {
            if (DateTime.UtcNow > deadline)
                throw new TimeoutException("The condition did not come true in time.");
            await Task.Delay(10, Cancel);
        }
    }

    private sealed class FakeGateway : IRtcVoiceGateway
    {
        private int _sessions;

        public List<string> Joins { get; } = [];
        public List<string> Leaves { get; } = [];
        public (bool Muted, bool Deafened) LastJoin { get; private set; }

        public event Action<VoiceMovedNotification>? VoiceMoved;
        public event Action<VoiceParticipantLeftNotification>? VoiceParticipantLeft;

        public Task<VoiceJoinResult> JoinVoiceChannelAsync(string channelId, bool isMuted, bool isDeafened, CancellationToken cancellationToken = default)
        {
            Joins.Add(channelId);
            LastJoin = (isMuted, isDeafened);
            return Task.FromResult(new VoiceJoinResult(channelId, $"s{++_sessions}", "ws://127.0.0.1:7880", "token"));
        }

        /// <summary>Like the server, it tells every client, this one too, that the session left.</summary>
        public Task LeaveVoiceChannelAsync(string channelId, CancellationToken cancellationToken = default)
        {
            Leaves.Add(channelId);
            RaiseLeft(channelId, $"s{_sessions}");
            return Task.CompletedTask;
        }

        public Task<VoiceJoinResult> RefreshVoiceTokenAsync(string channelId, CancellationToken cancellationToken = default) =>
            Task.FromResult(new VoiceJoinResult(channelId, $"s{_sessions}", "ws://127.0.0.1:7880", "token"));

        public string? ResolveUserSub(string channelId, string sessionId) => "user-1";

        public void RaiseLeft(string channelId, string sessionId) =>
            VoiceParticipantLeft?.Invoke(new VoiceParticipantLeftNotification(channelId, "user-1", sessionId));

        public void RaiseMoved(string sessionId, string from, string to) =>
            VoiceMoved?.Invoke(new VoiceMovedNotification("user-1", sessionId, from, to));
    }
}
