/*
 * Keeps the user bar's bindable state in step with the connection and current-user services. The
 * constructor subscribes to both services' change events and then calls Refresh, so the bar shows
 * the state at construction without waiting for the next event. A connection change maps to an
 * online flag and a status string. A user change sets the name, initial and colour at once and
 * starts an avatar load whose result is posted to the UI thread. OpenSettingsCommand does no work
 * of its own and only raises SettingsRequested.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Evlatia.Charon.Client.DependencyInjection.Contracts.Services;
using Evlatia.Charon.Client.DependencyInjection.Models;
using Evlatia.Charon.Client.Models;
using Pnyx.Infrastructure.Avatars;
using Pnyx.ViewModels.Main.Messages;
using Pnyx.ViewModels.Main.Voice;

namespace Pnyx.ViewModels.Main.Shared;

public sealed partial class UserBarViewModel : ViewModelBase
{
    private readonly IConnectionService _connectionService;
    private readonly IUserService _userService;
    private readonly IBitmapAvatarService _avatarService;

    [ObservableProperty]
    private string _displayName = string.Empty;

    [ObservableProperty]
    private string _initial = "?";

    [ObservableProperty]
    private string _avatarColor = "#5865f2";

    [ObservableProperty]
    private bool _isOnline;

    [ObservableProperty]
    private string _statusText = "Connecting...";

    [ObservableProperty]
    private Bitmap? _avatar;

    public VoicePanelViewModel VoicePanel { get; }
    public IRelayCommand OpenSettingsCommand { get; }

    public event Action? SettingsRequested;

    public UserBarViewModel(
        IConnectionService connectionService,
        IUserService userService,
        IBitmapAvatarService avatarService,
        VoicePanelViewModel voicePanel)
    {
        _connectionService = connectionService;
        _userService = userService;
        _avatarService = avatarService;
        VoicePanel = voicePanel;

        // With no subscriber attached, executing this command does nothing.
        OpenSettingsCommand = new RelayCommand(() => SettingsRequested?.Invoke());

        // Subscribing before Refresh means a change that lands between the two steps reaches the
        // handler instead of being lost.
        _connectionService.ConnectionStateChanged += OnConnectionStateChanged;
        _userService.CurrentUserChanged += OnCurrentUserChanged;

        Refresh();
    }

    private void OnConnectionStateChanged(ConnectionState state)
    {
        // Updates are queued to the Avalonia UI thread, so bound controls change there whatever
        // thread raised the event.
        Dispatcher.UIThread.Post(() =>
        {
            IsOnline = state == ConnectionState.Connected;
            // Only Connected sets IsOnline, and any state not listed in the switch shows
            // "Offline".
            StatusText = state switch
            {
                ConnectionState.Connected => "Online",
                ConnectionState.Connecting => "Connecting...",
                ConnectionState.Reconnecting => "Reconnecting...",
                ConnectionState.Disconnecting => "Disconnecting...",
                _ => "Offline",
            };
        });
    }

    private void OnCurrentUserChanged(User user)
    {
        DisplayName = user.Name.Name;
        // A null or empty name falls back to "?". Otherwise the first character is upper-cased, so
        // "alice" gives "A".
        Initial = string.IsNullOrEmpty(user.Name.Name) ? "?" : user.Name.Name[0].ToString().ToUpperInvariant();
        AvatarColor = AvatarColorPalette.ForSub(user.Sub.Sub);
        // The load is not awaited, so the handler returns before the avatar is resolved. If two
        // user changes overlap, whichever resolve finishes last sets Avatar.
        _ = LoadAvatarAsync(user.AvatarBlobId);
    }

    private async Task LoadAvatarAsync(string? blobId)
    {
        // ConfigureAwait(false) lets the continuation run off the UI thread, which is why the
        // assignment below is posted back.
        Bitmap? result = await _avatarService.ResolveAsync(blobId).ConfigureAwait(false);
        Dispatcher.UIThread.Post(() => Avatar = result);
    }

    private void Refresh()
    {
        // Refresh reuses the event handlers to seed state from current values. When there is no
        // current user, the default "?" initial and colour stay in place.
        OnConnectionStateChanged(_connectionService.State);
        User? user = _userService.CurrentUser;
        if (user != null)
        {
            OnCurrentUserChanged(user);
        }
    }
}
