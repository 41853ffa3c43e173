using CommunityToolkit.Mvvm.ComponentModel;
using Pnyx.ViewModels.Main.Shared;
using Pnyx.ViewModels.Main.Toasts;
using Pnyx.ViewModels.Settings;

namespace Pnyx.ViewModels;

/// <summary>
/// The main window: the channel, message and member regions (filled by their own view models,
/// null until then), the user bar, the toasts, and the settings overlay.
/// </summary>
public sealed partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>The channel list column above the user bar.</summary>
    [ObservableProperty]
    private object? _channels;

    /// <summary>The message area in the centre.</summary>
    [ObservableProperty]
    private object? _messages;

    /// <summary>The member column on the right.</summary>
    [ObservableProperty]
    private object? _members;

    [ObservableProperty]
    private bool _isSettingsOpen;

    public UserBarViewModel UserBar { get; }
    public ToastHostViewModel ToastHost { get; }
    public SettingsViewModel Settings { get; }

    public MainWindowViewModel(UserBarViewModel userBar, ToastHostViewModel toastHost, SettingsViewModel settings)
    {
        UserBar = userBar;
        ToastHost = toastHost;
        Settings = settings;
        UserBar.SettingsRequested += () => IsSettingsOpen = true;
        Settings.CloseRequested += () => IsSettingsOpen = false;
    }
}
