/*
 * Holds one toast's fixed title and body, plus a visibility flag that starts true and is cleared
 * by the host when the toast is dismissed.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Pnyx.ViewModels.Main.Toasts;

public sealed partial class ToastViewModel : ViewModelBase
{
    [ObservableProperty]
    private bool _isVisible = true;

    public string Title { get; }
    public string Body { get; }

    public ToastViewModel(string title, string body)
    {
        Title = title;
        Body = body;
    }
}
