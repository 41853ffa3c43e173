/*
 * Avalonia user control whose content is defined in paired markup.
 */
using Avalonia.Controls;

namespace Pnyx.Views.Settings;

public partial class AppearanceSettingsPageView : UserControl
{
  /// <summary>
  /// Loads that markup; without this call the control stays empty.
  /// </summary>
  public AppearanceSettingsPageView() => InitializeComponent();
}
