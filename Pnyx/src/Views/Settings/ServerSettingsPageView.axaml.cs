/*
 * Avalonia user control whose constructor only builds its markup-defined content.
 */
using Avalonia.Controls;

namespace Pnyx.Views.Settings;

public partial class ServerSettingsPageView : UserControl
{
    public ServerSettingsPageView()
    {
        // Without this call the control renders nothing.
        InitializeComponent();
    }
}
