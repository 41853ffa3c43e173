using Avalonia.Data.Converters;
using Avalonia.Media;

namespace Pnyx.Views.Main.Channels;

using Avalonia.Controls;

/// <summary>The channel column: text channels to select, voice channels to join with their participants.</summary>
public partial class ChannelListView : UserControl
{
    /// <summary>The voice channel this client is in is drawn bold.</summary>
    public static readonly IValueConverter BoldWhenTrue =
        new FuncValueConverter<bool, FontWeight>(isCurrent => isCurrent ? FontWeight.Bold : FontWeight.Normal);

    public ChannelListView()
    {
        InitializeComponent();
    }
}
