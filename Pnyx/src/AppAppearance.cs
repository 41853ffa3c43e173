using Avalonia;
using Avalonia.Styling;

namespace Pnyx;

/// <summary>
/// Applies the appearance settings to the running application at once.
/// </summary>
public static class AppAppearance
{
    public const string MessageFontSizeKey = "MessageFontSize";

    public static void ApplyTheme(bool isDark)
    {
        if (Application.Current is { } app)
        {
            app.RequestedThemeVariant = isDark ? ThemeVariant.Dark : ThemeVariant.Light;
        }
    }

    public static void ApplyFontSize(double size)
    {
        if (Application.Current is { } app)
        {
            app.Resources[MessageFontSizeKey] = size;
        }
    }
}
