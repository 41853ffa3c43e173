using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Reactive;
using Avalonia.Threading;
using Markdown.Avalonia;
using Pnyx.ViewModels.Main.Messages;

namespace Pnyx.Views.Main.Messages;

/// <summary>
/// One message row. Fills the link text (UrlHost) or the markdown (MarkdownHost) from the view
/// model's text, whichever it shows; the markdown takes the message font size.
/// </summary>
public partial class MessageItemView : UserControl
{
    private MessageItemViewModel? _viewModel;

    public MessageItemView()
    {
        InitializeComponent();
        // The markdown package's styles size its text by this resource (headings by a multiple of it).
        this.GetResourceObservable(AppAppearance.MessageFontSizeKey)
            .Subscribe(new AnonymousObserver<object?>(size => MarkdownHost.Resources["ControlContentThemeFontSize"] = size));
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (_viewModel != null)
        {
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        }

        _viewModel = DataContext as MessageItemViewModel;
        if (_viewModel != null)
        {
            _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        }

        FillText();
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MessageItemViewModel.Text))
        {
            FillText();
        }
        else if (e.PropertyName == nameof(MessageItemViewModel.IsEditing) && _viewModel?.IsEditing == true)
        {
            // Posted: the edit box becomes visible only once its binding has seen IsEditing.
            Dispatcher.UIThread.Post(() =>
            {
                EditTextBox.Focus();
                EditTextBox.CaretIndex = EditTextBox.Text?.Length ?? 0;
            });
        }
    }

    private void FillText()
    {
        MessageItemViewModel? viewModel = _viewModel;
        if (viewModel?.ShowUrlText == true)
        {
            UrlHost.SetText(viewModel.Text);
        }
        else
        {
            UrlHost.Inlines = new InlineCollection();
        }

        MarkdownHost.Children.Clear();
        if (viewModel?.ShowMarkdown == true)
        {
            MarkdownHost.Children.Add(new MarkdownScrollViewer { Markdown = viewModel.Text });
        }
    }

    /// <summary>Enter saves the edit, Escape drops it.</summary>
    private void OnEditKeyDown(object? sender, KeyEventArgs e)
    {
        if (_viewModel == null)
        {
            return;
        }

        if (e.Key == Key.Enter)
        {
            _viewModel.SaveEditCommand.Execute(null);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            _viewModel.CancelEditCommand.Execute(null);
            e.Handled = true;
        }
    }

    /// <summary>Puts the whole text (also of a shortened message) on the clipboard.</summary>
    private async void OnCopyClicked(object? sender, RoutedEventArgs e)
    {
        if (_viewModel != null && TopLevel.GetTopLevel(this)?.Clipboard is { } clipboard)
        {
            await clipboard.SetTextAsync(_viewModel.Message.Content.Text);
        }
    }
}
