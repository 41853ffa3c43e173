namespace Pnyx.Core.Configuration;

/// <summary>
/// The values the settings pages edit; saved as JSON by <see cref="IAppSettingsService"/>.
/// </summary>
public sealed class AppSettings
{
    public bool IsDarkTheme { get; set; } = true;

    /// <summary>Message font size in pixels.</summary>
    public double FontSize { get; set; } = 14;

    public bool PlayNotificationSounds { get; set; } = true;

    /// <summary>Notification volume from 0 to 100.</summary>
    public int NotificationVolume { get; set; } = 80;

    public string SelectedSoundPack { get; set; } = "Default";

    /// <summary>The chat server's address; empty until one is set.</summary>
    public string ServerUrl { get; set; } = string.Empty;
}
