namespace Pnyx.Core.Configuration;

/// <summary>
/// Gives access to the current application settings and saves changes to them.
/// </summary>
public interface IAppSettingsService
{
    /// <summary>
    /// Returns the settings currently in effect for the application.
    /// </summary>
    AppSettings Current { get; }

    /// <summary>
    /// Persists the given settings as the new saved settings.
    /// </summary>
    void Save(AppSettings settings);
}
