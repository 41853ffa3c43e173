using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Evlatia.Charon.Client.DependencyInjection.Contracts.Services;
using Evlatia.Charon.Client.DependencyInjection.Models;
using Evlatia.Charon.Client.Rtc;
using Pnyx.ViewModels.Main.Toasts;

namespace Pnyx.ViewModels.Main.Voice;

/// <summary>
/// The user bar's voice panel: the voice channel this user is in, and microphone, deafen, screen
/// share and disconnect through IRtcService. Hidden (IsInVoice false) when not in voice.
/// </summary>
public sealed partial class VoicePanelViewModel : ViewModelBase
{
    private readonly IRtcService _rtcService;
    private readonly IChannelService _channelService;
    private readonly IToastService _toastService;

    [ObservableProperty]
    private bool _isInVoice;

    [ObservableProperty]
    private string _channelName = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MicrophoneText))]
    private bool _isMicrophoneEnabled;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DeafenText))]
    private bool _isDeafened;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ScreenShareText))]
    private bool _isScreenSharing;

    /// <summary>The buttons' labels name what a press does.</summary>
    public string MicrophoneText => IsMicrophoneEnabled ? "Mute" : "Unmute";
    public string DeafenText => IsDeafened ? "Undeafen" : "Deafen";
    public string ScreenShareText => IsScreenSharing ? "Stop share" : "Share";

    public IAsyncRelayCommand ToggleMicrophoneCommand { get; }
    public IAsyncRelayCommand ToggleDeafenCommand { get; }
    public IAsyncRelayCommand ToggleScreenShareCommand { get; }
    public IAsyncRelayCommand DisconnectCommand { get; }

    public VoicePanelViewModel(IRtcService rtcService, IChannelService channelService, IToastService toastService)
    {
        _rtcService = rtcService;
        _channelService = channelService;
        _toastService = toastService;

        // The toggles read the current state from IRtcService at press time rather than the
        // panel's copy, because the copy can lag behind until a posted refresh runs.
        ToggleMicrophoneCommand = new AsyncRelayCommand(() => RunAsync(() => _rtcService.SetMicrophoneEnabledAsync(!_rtcService.IsMicrophoneEnabled)));
        ToggleDeafenCommand = new AsyncRelayCommand(() => RunAsync(() => _rtcService.SetDeafenedAsync(!_rtcService.IsDeafened)));
        ToggleScreenShareCommand = new AsyncRelayCommand(() => RunAsync(() => _rtcService.SetScreenShareEnabledAsync(!_rtcService.IsScreenSharing)));
        DisconnectCommand = new AsyncRelayCommand(() => RunAsync(() => _rtcService.LeaveAsync()));

        // These events may be raised off the UI thread, so the refresh is posted to the dispatcher
        // rather than run inline.
        _rtcService.Connected += PostRefresh;
        _rtcService.Disconnected += PostRefresh;
        _rtcService.Kicked += PostRefresh;
        _rtcService.ScreenShareStopped += PostRefresh;
        _rtcService.ParticipantStateChanged += _ => PostRefresh();
        _channelService.ChannelsChanged += _ => PostRefresh();
        // Reads the state at once, so a panel created while already in voice shows it straight
        // away.
        Refresh();
    }

    private async Task RunAsync(Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            // Any failure shows as a toast titled "Voice", and the command itself does not fault.
            _toastService.Enqueue("Voice", ex.Message);
        }

        // Refreshes after both success and failure, so the panel shows the service's actual state
        // rather than an assumed toggle.
        Refresh();
    }

    private void PostRefresh() => Dispatcher.UIThread.Post(Refresh);

    private void Refresh()
    {
        string? channelId = _rtcService.CurrentChannelId;
        IsInVoice = channelId != null;
        // An id that does not parse, or a channel missing from Channels, gives an empty name while
        // IsInVoice stays true.
        ChannelView? channel = channelId != null && Guid.TryParse(channelId, out Guid id)
            ? _channelService.Channels.FirstOrDefault(c => c.Channel.Id.Id == id)
            : null;
        ChannelName = channel?.Channel.Name ?? string.Empty;
        IsMicrophoneEnabled = _rtcService.IsMicrophoneEnabled;
        IsDeafened = _rtcService.IsDeafened;
        IsScreenSharing = _rtcService.IsScreenSharing;
    }
}
