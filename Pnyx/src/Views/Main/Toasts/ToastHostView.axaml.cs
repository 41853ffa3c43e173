using Avalonia.Controls;

namespace Pnyx.Views.Main.Toasts;

/// <summary>
/// The toasts, newest last, each with its title and body.
/// </summary>
public partial class ToastHostView : UserControl
{
    public ToastHostView() => InitializeComponent();
}
