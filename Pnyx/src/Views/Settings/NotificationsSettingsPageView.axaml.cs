/*
 * Avalonia user control whose constructor loads its layout from paired markup.
 */
using Avalonia.Controls;

namespace Pnyx.Views.Settings;

public partial class NotificationsSettingsPageView : UserControl
{
    public NotificationsSettingsPageView()
    {
        // Named child controls exist only after this call.
        InitializeComponent();
    }
}
