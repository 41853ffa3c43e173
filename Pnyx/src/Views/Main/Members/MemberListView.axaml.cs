using Avalonia.Controls;

namespace Pnyx.Views.Main.Members;

/// <summary>The member column: online members, then offline ones.</summary>
public partial class MemberListView : UserControl
{
    public MemberListView()
    {
        InitializeComponent();
    }
}
