using Avalonia;
using Avalonia.Controls;

namespace Pnyx.Views.Main.Messages;

/// <summary>
/// A panel that takes the whole width it is offered (when that is finite) and the height of its
/// tallest child, so content that lays itself out from its width (markdown) gets a steady width.
/// </summary>
public sealed class StableWidthPanel : Panel
{
    protected override Size MeasureOverride(Size availableSize)
    {
        double width = 0;
        double height = 0;
        foreach (Control child in Children)
        {
            child.Measure(availableSize);
            width = Math.Max(width, child.DesiredSize.Width);
            height = Math.Max(height, child.DesiredSize.Height);
        }

        return new Size(double.IsInfinity(availableSize.Width) ? width : availableSize.Width, height);
    }
}
