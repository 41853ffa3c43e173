using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Evlatia.Charon.Client.DependencyInjection.Contracts.Services;
using Evlatia.Charon.Client.Models;
using Pnyx.Core.Uploads;
using Pnyx.ViewModels.Main.Toasts;

namespace Pnyx.ViewModels.Main.Messages;

/// <summary>
/// The box under the message list: text, an optional reply and an optional file. Sending shows the
/// message at once (dimmed) and uploads the file first; typing tells the others, at most every few
/// seconds.
/// </summary>
public sealed partial class MessageComposerViewModel : ViewModelBase
{
    /// <summary>The least time between two typing notices.</summary>
    public static readonly TimeSpan TypingInterval = TimeSpan.FromSeconds(3);

    private readonly MessageListViewModel _list;
    private readonly IMessageService _messageService;
    private readonly IFileUploadService _fileUploadService;
    private readonly IToastService _toastService;
    private DateTime _lastTypingUtc = DateTime.MinValue;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SendCommand))]
    private string _text = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasReply), nameof(ReplyText))]
    private MessageItemViewModel? _replyTo;

    /// <summary>The local file sent with the next message.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasAttachment), nameof(AttachmentName))]
    [NotifyCanExecuteChangedFor(nameof(SendCommand))]
    private string? _attachmentPath;

    [ObservableProperty] private bool _isUploading;

    internal MessageComposerViewModel(MessageListViewModel list, IMessageService messageService,
        IFileUploadService fileUploadService, IToastService toastService)
    {
        _list = list;
        _messageService = messageService;
        _fileUploadService = fileUploadService;
        _toastService = toastService;
        SendCommand = new AsyncRelayCommand(SendAsync, () => !string.IsNullOrWhiteSpace(Text) || AttachmentPath != null);
        CancelReplyCommand = new RelayCommand(() => ReplyTo = null);
        RemoveAttachmentCommand = new RelayCommand(() => AttachmentPath = null);
    }

    public bool HasReply => ReplyTo != null;

    public string ReplyText => ReplyTo == null ? string.Empty : $"Replying to {ReplyTo.DisplayName}";

    public bool HasAttachment => AttachmentPath != null;

    public string? AttachmentName => Path.GetFileName(AttachmentPath);

    public IAsyncRelayCommand SendCommand { get; }

    public IRelayCommand CancelReplyCommand { get; }

    public IRelayCommand RemoveAttachmentCommand { get; }

    /// <summary>Empties the box when another channel is shown.</summary>
    public void Reset()
    {
        Text = string.Empty;
        ReplyTo = null;
        AttachmentPath = null;
    }

    partial void OnTextChanged(string value)
    {
        if (value.Length == 0 || _list.Channel is not { } channel || DateTime.UtcNow - _lastTypingUtc < TypingInterval)
        {
            return;
        }

        _lastTypingUtc = DateTime.UtcNow;
        _ = NotifyTypingAsync(channel.Id);
    }

    private async Task NotifyTypingAsync(ChannelId channelId)
    {
        try
        {
            await _messageService.NotifyTypingAsync(channelId);
        }
        catch (Exception)
        {
            // A lost typing notice only means the others do not see it.
        }
    }

    /// <summary>
    /// Clears the box and shows the message dimmed; on failure the row goes and the text comes back.
    /// </summary>
    private async Task SendAsync()
    {
        string text = Text.Trim();
        string? path = AttachmentPath;
        MessageId? replyToId = ReplyTo?.Message.Id;
        if (_list.Channel is not { } channel || (text.Length == 0 && path == null))
        {
            return;
        }

        var content = new MessageContent(text);
        MessageItemViewModel? optimistic = _list.AddOptimistic(content, replyToId);
        if (optimistic == null)
        {
            return;
        }

        Text = string.Empty;
        ReplyTo = null;
        AttachmentPath = null;
        try
        {
            if (path != null)
            {
                IsUploading = true;
                await using FileStream stream = File.OpenRead(path);
                string url = await _fileUploadService.UploadAsync(Path.GetFileName(path), stream.Length, stream, "application/octet-stream");
                content = content with { AttachmentUrl = url };
            }

            _list.Confirm(optimistic, await _messageService.SendAsync(channel.Id, content, replyToId));
        }
        catch (Exception ex)
        {
            _list.Discard(optimistic);
            if (Text.Length == 0)
            {
                Text = text;
            }

            _toastService.Enqueue("Message not sent", ex.Message);
        }
        finally
        {
            IsUploading = false;
        }
    }
}
