using CommunityToolkit.Mvvm.ComponentModel;
using Pnyx.Core.Configuration;
using Pnyx.Infrastructure.Sounds;

namespace Pnyx.ViewModels.Settings;

/// <summary>
/// Notification sounds on/off, their volume and the sound pack; each change is saved.
/// </summary>
public sealed partial class NotificationsSettingsPageViewModel : ViewModelBase
{
    private readonly IAppSettingsService _settings;

    [ObservableProperty]
    private bool _playNotificationSounds;

    [ObservableProperty]
    private int _notificationVolume;

    [ObservableProperty]
    private string? _selectedSoundPack;

    /// <summary>
    /// "Default" (built in) and each pack folder found when the page was created.
    /// </summary>
    public IReadOnlyList<string> SoundPacks { get; }

    public NotificationsSettingsPageViewModel(IAppSettingsService settings)
    {
        _settings = settings;
        AppSettings current = settings.Current;
        SoundPacks = Infrastructure.Sounds.SoundPacks.List(Infrastructure.Sounds.SoundPacks.Directory);
        _playNotificationSounds = current.PlayNotificationSounds;
        _notificationVolume = current.NotificationVolume;
        // A saved pack whose folder is gone shows as the built-in one.
        _selectedSoundPack = SoundPacks.Contains(current.SelectedSoundPack)
            ? current.SelectedSoundPack
            : Infrastructure.Sounds.SoundPacks.DefaultName;
    }

    partial void OnPlayNotificationSoundsChanged(bool value) => Save(s => s.PlayNotificationSounds = value);

    partial void OnNotificationVolumeChanged(int value) => Save(s => s.NotificationVolume = Math.Clamp(value, 0, 100));

    partial void OnSelectedSoundPackChanged(string? value)
    {
        if (value != null)
        {
            Save(s => s.SelectedSoundPack = value);
        }
    }

    private void Save(Action<AppSettings> change)
    {
        AppSettings current = _settings.Current;
        change(current);
        _settings.Save(current);
    }
}
