using Avalonia.Controls;

namespace Pnyx.Views.Main.Shared;

/// <summary>
/// The user bar under the channel list: voice panel, avatar, name, status and settings button.
/// </summary>
public partial class UserBarView : UserControl
{
    public UserBarView() => InitializeComponent();
}
