namespace Pnyx.Infrastructure.Sounds;

/// <summary>
/// The notification sound packs: the built-in one, then each folder under the packs directory.
/// </summary>
public static class SoundPacks
{
    public const string DefaultName = "Default";

    /// <summary>
    /// The sound file a pack folder holds for a new message.
    /// </summary>
    public const string MessageSoundFile = "message.wav";

    /// <summary>
    /// evlatia/pnyx/soundpacks beside settings.json ($XDG_CONFIG_HOME or ~/.config on Linux).
    /// </summary>
    public static string Directory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "evlatia", "pnyx", "soundpacks");

    /// <summary>
    /// "Default" first, then the folder names in that directory in ordinal order; just "Default"
    /// when the directory is missing.
    /// </summary>
    public static IReadOnlyList<string> List(string directory)
    {
        var packs = new List<string> { DefaultName };
        if (System.IO.Directory.Exists(directory))
        {
            packs.AddRange(System.IO.Directory.GetDirectories(directory)
                .Select(Path.GetFileName)
                .OfType<string>()
                .Where(name => name != DefaultName)
                .Order(StringComparer.Ordinal));
        }

        return packs;
    }
}
