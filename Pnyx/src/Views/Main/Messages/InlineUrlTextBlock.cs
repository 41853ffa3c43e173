using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Media;
using Pnyx.ViewModels.Main.Messages;

namespace Pnyx.Views.Main.Messages;

/// <summary>
/// Wrapped text whose http(s) links are underlined runs in the accent colour; clicking one opens it
/// with the system's launcher.
/// </summary>
public sealed class InlineUrlTextBlock : TextBlock
{
    private static readonly Cursor HandCursor = new(StandardCursorType.Hand);

    private readonly List<(int Start, int Length, Uri Uri)> _links = [];

    public InlineUrlTextBlock() => TextWrapping = TextWrapping.Wrap;

    protected override Type StyleKeyOverride => typeof(TextBlock);

    /// <summary>Splits the text into plain runs and link runs (a trailing '.', ',', ')' ... stays text).</summary>
    public void SetText(string text)
    {
        var inlines = new InlineCollection();
        _links.Clear();
        int position = 0;
        foreach (Match match in MessageItemViewModel.UrlPattern.Matches(text))
        {
            string url = match.Value.TrimEnd('.', ',', ';', ':', '!', '?', ')', ']', '\'');
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri))
            {
                continue;
            }

            if (match.Index > position)
            {
                inlines.Add(new Run(text[position..match.Index]));
            }

            var link = new Run(url) { TextDecorations = Avalonia.Media.TextDecorations.Underline };
            link.Bind(Run.ForegroundProperty, this.GetResourceObservable("AccentBrush"));
            inlines.Add(link);
            _links.Add((match.Index, url.Length, uri));
            position = match.Index + url.Length;
        }

        if (position < text.Length)
        {
            inlines.Add(new Run(text[position..]));
        }

        Inlines = inlines;
    }

    /// <summary>The link under that point (in this control's coordinates), if any.</summary>
    public Uri? LinkAt(Point point)
    {
        int index = TextLayout.HitTestPoint(point - new Point(Padding.Left, Padding.Top)).TextPosition;
        return _links.FirstOrDefault(l => index >= l.Start && index < l.Start + l.Length).Uri;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        Cursor = LinkAt(e.GetPosition(this)) != null ? HandCursor : null;
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (e.InitialPressMouseButton == MouseButton.Left && LinkAt(e.GetPosition(this)) is { } uri
            && TopLevel.GetTopLevel(this) is { } topLevel)
        {
            e.Handled = true;
            _ = topLevel.Launcher.LaunchUriAsync(uri);
        }
    }
}
