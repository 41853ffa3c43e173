/*
 * Avalonia user control code-behind whose constructor just loads its paired AXAML layout.
 */
using Avalonia.Controls;

namespace Pnyx.Views.Main.Shared;

public partial class UserContextMenuHeaderView : UserControl
{
    public UserContextMenuHeaderView()
    {
        InitializeComponent();
    }
}
