using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace Pnyx.Infrastructure;

/// <summary>
/// Turns a hex colour string ("#rrggbb" or "#aarrggbb") into a brush; null for a null or invalid
/// string, so the binding's TargetNullValue applies.
/// </summary>
public sealed class HexColorToBrushConverter : IValueConverter
{
    public static HexColorToBrushConverter Instance { get; } = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is string hex && Color.TryParse(hex, out Color color) ? new SolidColorBrush(color) : null;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
