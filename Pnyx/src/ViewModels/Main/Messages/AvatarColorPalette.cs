namespace Pnyx.ViewModels.Main.Messages;

/// <summary>
/// Gives each user sub a colour from a fixed palette, the same on every run and every machine.
/// </summary>
public static class AvatarColorPalette
{
    private static readonly string[] Colors =
    [
        "#5865f2", "#3ba55c", "#faa61a", "#ed4245", "#eb459e",
        "#9b59b6", "#1abc9c", "#e67e22", "#3498db", "#747f8d",
    ];

    /// <summary>
    /// Picks the colour by an FNV-1a hash of the sub (string.GetHashCode changes per process).
    /// </summary>
    public static string ForSub(string? sub)
    {
        uint hash = 2166136261;
        foreach (char c in sub ?? string.Empty)
        {
            hash = (hash ^ c) * 16777619;
        }

        return Colors[hash % (uint)Colors.Length];
    }
}
