/*
 * Avalonia user control whose layout is defined by its paired XAML markup.
 */
using Avalonia.Controls;

namespace Pnyx.Views.Main.Channels;

public partial class EditChannelView : UserControl
{
    public EditChannelView()
    {
        // Loads the XAML layout; named elements exist only after this.
        InitializeComponent();
    }
}
