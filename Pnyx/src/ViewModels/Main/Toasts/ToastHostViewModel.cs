/*
 * Shows short-lived toast notifications and turns mention notifications from the message service
 * into toasts. Enqueue builds a ToastViewModel, adds it to Toasts on the UI thread and starts a
 * five-second timer. When the timer ends, the toast is hidden and removed, also on the UI thread.
 * Before a mention is enqueued, its author's display name is looked up in the user service.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using Evlatia.Charon.Client.DependencyInjection.Contracts.Services;
using Evlatia.Charon.Client.Models;

namespace Pnyx.ViewModels.Main.Toasts;

public sealed class ToastHostViewModel : ViewModelBase, IToastService
{
    private static readonly TimeSpan DisplayDuration = TimeSpan.FromSeconds(5);

    private readonly IMessageService _messageService;
    private readonly IUserService _userService;

    public ObservableCollection<ToastViewModel> Toasts { get; } = [];

    public ToastHostViewModel(IMessageService messageService, IUserService userService)
    {
        _messageService = messageService;
        _userService = userService;
        _messageService.MentionReceived += OnMentionReceived;
    }

    private void OnMentionReceived(MentionNotification notification)
    {
        // The first user whose sub matches is used. When none matches, or that user's name is
        // null, the title shows the raw sub instead.
        string authorName = _userService.Users
            .FirstOrDefault(u => u.Sub.Sub == notification.AuthorSub.Sub)?.Name.Name
            ?? notification.AuthorSub.Sub;
        Enqueue($"Mentioned by {authorName}", notification.ContentPreview);
    }

    public void Enqueue(string title, string body)
    {
        var toast = new ToastViewModel(title, body);
        // The timer starts inside the posted action, after the add, so a removal can never run
        // before its toast is in the collection.
        Dispatcher.UIThread.Post(() =>
        {
            Toasts.Add(toast);
            _ = DismissAfterDelayAsync(toast);
        });
    }

    private async Task DismissAfterDelayAsync(ToastViewModel toast)
    {
        await Task.Delay(DisplayDuration).ConfigureAwait(false);
        Dispatcher.UIThread.Post(() =>
        {
            // IsVisible is cleared before the toast leaves the collection, so bindings to it see
            // the hidden state first.
            toast.IsVisible = false;
            Toasts.Remove(toast);
        });
    }
}
