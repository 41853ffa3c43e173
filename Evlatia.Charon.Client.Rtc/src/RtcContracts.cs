/*
 * Defines the public RTC surface. IRtcService joins voice channels and controls microphone,
 * deafen, volumes, camera, screen share, audio devices, noise suppression, gate and monitoring; it
 * reports participants and tracks through events. IRtcVoiceGateway carries channel join, leave and
 * token-refresh calls plus move and leave notifications. Local and remote video are both exposed
 * as IVideoSource, so a consumer subscribes to FrameAvailable and reads Width, Height and the
 * frame's RtcVideoFormat.
 */
using LiveKit.Rtc;
using Microsoft.Extensions.Logging;
using Evlatia.Charon.Client;
using Evlatia.Charon.Client.Models;
using Evlatia.Charon.Client.Rtc.Internal.Audio;
using Evlatia.Charon.Client.Rtc.Internal.Video.Camera;
using Evlatia.Charon.Client.Rtc.Internal.Video.ScreenCapture;

namespace Evlatia.Charon.Client.Rtc
{
    public interface IRtcService : System.IDisposable
    {
        bool IsConnected { get; }
        string? CurrentChannelId { get; }
        System.Collections.Generic.IReadOnlyList<RtcParticipant> Participants { get; }

        event System.Action? Connected;
        event System.Action? Disconnected;
        event System.Action? Kicked;

        event System.Action<RtcParticipant>? ParticipantJoined;
        event System.Action<RtcParticipant>? ParticipantLeft;
        event System.Action<RtcParticipant>? ParticipantStateChanged;

        /// <summary>
        /// Track events pass the participant together with its source; the Get…Source methods below
        /// look sources up by session id instead.
        /// </summary>
        event System.Action<RtcParticipant, IVideoSource>? CameraTrackAdded;
        event System.Action<RtcParticipant, IVideoSource>? CameraTrackRemoved;
        event System.Action<RtcParticipant, IVideoSource>? ScreenShareTrackAdded;
        event System.Action<RtcParticipant, IVideoSource>? ScreenShareTrackRemoved;

        event System.Action? ScreenShareStopped;

        System.Threading.Tasks.Task JoinAsync(string channelId, System.Threading.CancellationToken cancellationToken = default);
        System.Threading.Tasks.Task LeaveAsync(System.Threading.CancellationToken cancellationToken = default);

        bool IsMicrophoneEnabled { get; }
        bool IsDeafened { get; }
        /// <summary>
        /// Settings are read-only on this interface, and each change goes through the matching
        /// Set…Async method.
        /// </summary>
        float MasterVolume { get; }

        System.Threading.Tasks.Task SetMicrophoneEnabledAsync(bool enabled, System.Threading.CancellationToken cancellationToken = default);
        System.Threading.Tasks.Task SetDeafenedAsync(bool deafened, System.Threading.CancellationToken cancellationToken = default);
        System.Threading.Tasks.Task SetMasterVolumeAsync(float volume, System.Threading.CancellationToken cancellationToken = default);

        /// <summary>
        /// Per-participant volume is keyed by session id, and its getter is synchronous.
        /// </summary>
        System.Threading.Tasks.Task SetParticipantVolumeAsync(string sessionId, float volume, System.Threading.CancellationToken cancellationToken = default);
        float GetParticipantVolume(string sessionId);

        bool IsCameraEnabled { get; }
        bool IsScreenSharing { get; }

        System.Threading.Tasks.Task SetCameraEnabledAsync(bool enabled, System.Threading.CancellationToken cancellationToken = default);
        System.Threading.Tasks.Task SetScreenShareEnabledAsync(bool enabled, string? parentWindowHandle = null, System.Threading.CancellationToken cancellationToken = default);

        IVideoSource? GetLocalCameraSource();
        IVideoSource? GetLocalScreenShareSource();
        IVideoSource? GetParticipantCameraSource(string sessionId);
        IVideoSource? GetParticipantScreenShareSource(string sessionId);

        // In/out device lists.
        System.Collections.Generic.IReadOnlyList<AudioDeviceInfo> InputDevices { get; }
        System.Collections.Generic.IReadOnlyList<AudioDeviceInfo> OutputDevices { get; }
        System.Threading.Tasks.Task SetInputDeviceAsync(AudioDeviceInfo device, System.Threading.CancellationToken cancellationToken = default);
        System.Threading.Tasks.Task SetOutputDeviceAsync(AudioDeviceInfo device, System.Threading.CancellationToken cancellationToken = default);

        bool IsNoiseSuppressed { get; }
        System.Threading.Tasks.Task SetNoiseSuppressedAsync(bool enabled, System.Threading.CancellationToken cancellationToken = default);

        System.Threading.Tasks.Task SetGateThresholdAsync(float threshold, System.Threading.CancellationToken cancellationToken = default);
        /// <summary>
        /// In the capture stream shown, InputLevel and GateThreshold share a 0..1 full-scale range,
        /// and a threshold of 0 turns the gate off.
        /// </summary>
        bool IsCapturing { get; }
        float InputLevel { get; }
        float GateThreshold { get; }

        System.Threading.Tasks.Task StartMonitorAsync(System.Threading.CancellationToken cancellationToken = default);
        System.Threading.Tasks.Task StopMonitorAsync(System.Threading.CancellationToken cancellationToken = default);
        bool IsMonitoring { get; }
    }

    public interface IRtcVoiceGateway
    {
        event System.Action<VoiceMovedNotification>? VoiceMoved;
        event System.Action<VoiceParticipantLeftNotification>? VoiceParticipantLeft;

        /// <summary>
        /// Join takes the current mute and deafen state, and RefreshVoiceTokenAsync returns the
        /// same VoiceJoinResult type as join.
        /// </summary>
        System.Threading.Tasks.Task<VoiceJoinResult> JoinVoiceChannelAsync(string channelId, bool isMuted, bool isDeafened, System.Threading.CancellationToken cancellationToken = default);
        System.Threading.Tasks.Task LeaveVoiceChannelAsync(string channelId, System.Threading.CancellationToken cancellationToken = default);
        System.Threading.Tasks.Task<VoiceJoinResult> RefreshVoiceTokenAsync(string channelId, System.Threading.CancellationToken cancellationToken = default);
        /// <summary>
        /// Synchronous and nullable, unlike the other gateway calls.
        /// </summary>
        string? ResolveUserSub(string channelId, string sessionId);
    }

    // Video source (camera or screen capture).
    public interface IVideoSource
    {
        /// <summary>
        /// Raised for each new frame; the frame's RtcVideoFormat tells the consumer how its bytes
        /// are laid out.
        /// </summary>
        event System.Action<RtcVideoFrame>? FrameAvailable;
        int Width { get; }
        int Height { get; }
    }

    // Pixel layout of a video frame.
    public enum RtcVideoFormat
    {
        /// <summary>
        /// Rgb24 is what the camera source emits: 3 bytes per pixel in R, G, B order, top-down rows
        /// with no padding. The explicit values keep each member's number when members are
        /// reordered.
        /// </summary>
        Rgb24 = 0,
        Rgba = 1,
        Bgra = 2,
    }
}
