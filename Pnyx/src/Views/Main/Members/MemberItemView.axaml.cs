namespace Pnyx.Views.Main.Members;

using Avalonia.Controls;

/// <summary>Displays a single lobby member: avatar circle, display name, and online status indicator.</summary>
public partial class MemberItemView : UserControl
{
    /// <summary>Initializes a new instance of the <see cref="MemberItemView" /> class.</summary>
    public MemberItemView()
    {
        // Loads the XAML layout, whose bindings expect a MemberItemViewModel as DataContext.
        InitializeComponent();
    }
}
