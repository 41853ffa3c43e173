using Avalonia.Controls;

namespace Pnyx.Views.Settings;

/// <summary>
/// The settings overlay: the page list on the left, the selected page beside it, a close button.
/// </summary>
public partial class SettingsView : UserControl
{
    public SettingsView() => InitializeComponent();
}
