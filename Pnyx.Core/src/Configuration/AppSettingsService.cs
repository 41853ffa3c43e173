using System.Text.Json;

namespace Pnyx.Core.Configuration;

/// <summary>
/// Keeps <see cref="AppSettings"/> in <c>evlatia/pnyx/settings.json</c> under the user's
/// configuration folder (<c>$XDG_CONFIG_HOME</c> or <c>~/.config</c> on Linux).
/// </summary>
internal sealed class AppSettingsService : IAppSettingsService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    // DoNotVerify: without it the folder path is empty when the folder does not exist yet.
    private readonly string _path = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify),
        "evlatia", "pnyx", "settings.json");
    private readonly Lock _lock = new();
    private AppSettings? _current;

    /// <summary>
    /// Read from the file on first use; defaults when the file is absent or cannot be read.
    /// </summary>
    public AppSettings Current
    {
        get
        {
            lock (_lock)
                return _current ??= Load();
        }
    }

    public void Save(AppSettings settings)
    {
        lock (_lock)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, JsonSerializer.Serialize(settings, JsonOptions));
            _current = settings;
        }
    }

    private AppSettings Load()
    {
        try
        {
            if (File.Exists(_path))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_path), JsonOptions) ?? new AppSettings();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // A corrupt or unreadable file falls back to the defaults; the next Save replaces it.
        }
        return new AppSettings();
    }
}
