using CommunityToolkit.Mvvm.ComponentModel;
using Pnyx.Core.Configuration;

namespace Pnyx.ViewModels.Settings;

/// <summary>
/// Dark mode and message font size; each change applies at once and is saved.
/// </summary>
public sealed partial class AppearanceSettingsPageViewModel : ViewModelBase
{
    private readonly IAppSettingsService _settings;

    [ObservableProperty]
    private bool _isDarkTheme;

    [ObservableProperty]
    private double _fontSize;

    public AppearanceSettingsPageViewModel(IAppSettingsService settings)
    {
        _settings = settings;
        _isDarkTheme = settings.Current.IsDarkTheme;
        _fontSize = settings.Current.FontSize;
    }

    partial void OnIsDarkThemeChanged(bool value)
    {
        AppAppearance.ApplyTheme(value);
        AppSettings current = _settings.Current;
        current.IsDarkTheme = value;
        _settings.Save(current);
    }

    partial void OnFontSizeChanged(double value)
    {
        AppAppearance.ApplyFontSize(value);
        AppSettings current = _settings.Current;
        current.FontSize = value;
        _settings.Save(current);
    }
}
