using Avalonia.Controls;

namespace Pnyx.Views;

public partial class MainWindow : Window
{
    public MainWindow() => InitializeComponent();
}
