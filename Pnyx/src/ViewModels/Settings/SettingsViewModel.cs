using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Pnyx.ViewModels.Settings;

/// <summary>
/// One entry of the settings page list.
/// </summary>
public sealed record SettingsPage(string Title, ViewModelBase Page);

/// <summary>
/// The settings overlay: the page list, the selected page and the close command.
/// </summary>
public sealed partial class SettingsViewModel : ViewModelBase
{
    [ObservableProperty]
    private SettingsPage? _selectedPage;

    public IReadOnlyList<SettingsPage> Pages { get; }
    public IRelayCommand CloseCommand { get; }

    public event Action? CloseRequested;

    public SettingsViewModel(
        AppearanceSettingsPageViewModel appearance,
        NotificationsSettingsPageViewModel notifications,
        ServerSettingsPageViewModel server)
    {
        Pages =
        [
            new SettingsPage("Appearance", appearance),
            new SettingsPage("Notifications", notifications),
            new SettingsPage("Server", server),
        ];
        _selectedPage = Pages[0];
        CloseCommand = new RelayCommand(() => CloseRequested?.Invoke());
    }
}
