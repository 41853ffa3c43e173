using System.Collections.Specialized;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Pnyx.ViewModels.Main.Messages;

namespace Pnyx.Views.Main.Messages;

/// <summary>
/// The message list and the composer. Keeps the view at the newest message while it is there,
/// keeps the place when an older page comes in on top, and asks for that page at the top. Enter
/// sends, Shift+Enter starts a new line.
/// </summary>
public partial class MessageListView : UserControl
{
    private MessageListViewModel? _viewModel;
    private bool _stickToBottom = true;
    private bool _olderInserted;

    public MessageListView()
    {
        InitializeComponent();
        Scroller.ScrollChanged += OnScrollChanged;
        ComposerBox.AddHandler(KeyDownEvent, OnComposerKeyDown, RoutingStrategies.Tunnel);
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (_viewModel != null)
        {
            _viewModel.Messages.CollectionChanged -= OnMessagesChanged;
        }

        _viewModel = DataContext as MessageListViewModel;
        if (_viewModel != null)
        {
            _viewModel.Messages.CollectionChanged += OnMessagesChanged;
        }

        _stickToBottom = true;
    }

    private void OnMessagesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.Action == NotifyCollectionChangedAction.Reset)
        {
            _stickToBottom = true;
        }
        else if (e.Action == NotifyCollectionChangedAction.Add && e.NewStartingIndex == 0 && _viewModel?.IsLoadingOlder == true)
        {
            _olderInserted = true;
        }
    }

    private void OnScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        // The event bubbles up from the scroll viewers inside markdown rows too.
        if (e.Source != Scroller)
        {
            return;
        }

        if (e.ExtentDelta.Y != 0 || e.ViewportDelta.Y != 0)
        {
            if (_olderInserted)
            {
                _olderInserted = false;
                Scroller.Offset = Scroller.Offset.WithY(Scroller.Offset.Y + e.ExtentDelta.Y);
                return;
            }

            if (_stickToBottom)
            {
                Scroller.ScrollToEnd();
                return;
            }
        }

        _stickToBottom = Scroller.Offset.Y >= Scroller.Extent.Height - Scroller.Viewport.Height - 24;
        if (Scroller.Offset.Y <= 0 && _viewModel is { HasOlder: true, IsLoadingOlder: false })
        {
            _ = _viewModel.LoadOlderAsync();
        }
    }

    private void OnComposerKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && !e.KeyModifiers.HasFlag(KeyModifiers.Shift) && _viewModel != null)
        {
            e.Handled = true;
            _stickToBottom = true;
            _viewModel.Composer.SendCommand.Execute(null);
        }
    }

    private async void OnAttachClicked(object? sender, RoutedEventArgs e)
    {
        if (_viewModel == null || TopLevel.GetTopLevel(this)?.StorageProvider is not { } storage)
        {
            return;
        }

        IReadOnlyList<IStorageFile> files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Attach a file",
            AllowMultiple = false,
        });
        if (files.Count > 0 && files[0].TryGetLocalPath() is { } path)
        {
            _viewModel.Composer.AttachmentPath = path;
        }
    }
}
