/*
 * Keeps one message row in step with the server. Its text properties are derived from the current
 * Message: long text is cut short, and two regular expressions choose between plain, link and
 * markdown display. Reaction groups are rebuilt from Message.Reactions. Toggling a reaction or
 * saving an edit calls IMessageService and passes the returned Message to Update, which re-derives
 * the text and rebuilds the reactions. Failed calls leave the row as it was and queue a toast.
 */
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Evlatia.Charon.Client.DependencyInjection.Contracts.Services;
using Evlatia.Charon.Client.Models;
using Pnyx.ViewModels.Main.Shared;
using Pnyx.ViewModels.Main.Toasts;

namespace Pnyx.ViewModels.Main.Messages;

/// <summary>How a message's text is shown.</summary>
public enum MessageTextKind
{
    Plain,
    /// <summary>Plain text with clickable links.</summary>
    Url,
    Markdown,
}

/// <summary>
/// One message row: author, time, reply quote, text (plain, with links, or markdown), inline edit,
/// reactions, attachment, and the actions that fit it (edit and delete only on one's own).
/// </summary>
public sealed partial class MessageItemViewModel : ViewModelBase
{
    /// <summary>Longer texts are cut here, with a notice; Copy still takes the whole text.</summary>
    public const int MaxShownLength = 4000;

    /// <summary>An http(s) link up to the next blank or angle bracket or quote.</summary>
    public static readonly Regex UrlPattern = new(@"https?://[^\s<>""]+", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Multiline makes ^ match at each line start, so headings, list items, numbered items and
    /// quotes count on any line. A single backtick anywhere counts. A lone *x* counts only when the
    /// star is not preceded by a star or word character and is followed by a non-space, so "2 * 3 *
    /// 4" stays non-markdown.
    /// </summary>
    private static readonly Regex MarkdownPattern = new(
        @"\*\*[^*\n]+\*\*|__[^_\n]+__|~~[^~\n]+~~|`|(?<![*\w])\*[^*\s][^*\n]*\*|\[[^\]\n]+\]\([^)\n]+\)"
        + @"|^\s{0,3}#{1,6}\s|^\s*[-*+]\s+\S|^\s*\d+\.\s+\S|^\s*>\s",
        RegexOptions.Multiline | RegexOptions.Compiled);

    private readonly IMessageService _messageService;
    private readonly IToastService _toastService;
    /// <summary>
    /// When null, ReplyCommand runs and does nothing.
    /// </summary>
    private readonly Action<MessageItemViewModel>? _onReply;
    /// <summary>
    /// Compared with the message author for IsMine and with each reaction's UserSubs to mark this
    /// user's reactions.
    /// </summary>
    private readonly string _currentUserSub;

    /// <summary>
    /// Assigning a new message raises change notifications for the text-derived properties listed
    /// here.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Text), nameof(IsTruncated), nameof(TruncationNotice), nameof(IsEdited),
        nameof(TextKind), nameof(ShowPlainText), nameof(ShowUrlText), nameof(ShowMarkdown), nameof(HasReferencedMessage))]
    private Message _message;

    /// <summary>
    /// Set by the owning list from IsGroupedWith on the previous row.
    /// </summary>
    [ObservableProperty] private bool _isGrouped;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AvatarLetter))]
    private string _displayName;

    [ObservableProperty] private string? _roleColor;
    [ObservableProperty] private string? _roleName;
    [ObservableProperty] private Bitmap? _avatarBitmap;

    /// <summary>
    /// The row this one replies to, or null when it is not loaded or was deleted; the two
    /// Referenced texts then fall back to fixed wording.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ReferencedAuthorName), nameof(ReferencedText))]
    private MessageItemViewModel? _referenced;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsNotEditing))]
    private bool _isEditing;

    [ObservableProperty] private string _editText = string.Empty;
    [ObservableProperty] private bool _isSavingEdit;
    [ObservableProperty] private bool _isReactionPickerOpen;

    public MessageItemViewModel(
        Message message,
        string currentUserSub,
        string displayName,
        string? roleName,
        string? roleColor,
        IMessageService messageService,
        IToastService toastService,
        Action<MessageItemViewModel>? onReply = null,
        AttachmentViewModel? attachment = null,
        UserContextMenuViewModel? userContextMenu = null,
        bool isOptimistic = false)
    {
        _message = message;
        _currentUserSub = currentUserSub;
        _displayName = displayName;
        _roleName = roleName;
        _roleColor = roleColor;
        _messageService = messageService;
        _toastService = toastService;
        _onReply = onReply;
        Attachment = attachment;
        UserContextMenu = userContextMenu;
        IsOptimistic = isOptimistic;
        // The same author sub always gives the same palette colour.
        AvatarColor = AvatarColorPalette.ForSub(message.AuthorSub.Sub);
        // IsOptimistic never changes after construction, so these CanExecute results never need
        // re-raising.
        ReplyCommand = new RelayCommand(() => _onReply?.Invoke(this), () => !IsOptimistic);
        AddReactionCommand = new RelayCommand(() => IsReactionPickerOpen = !IsReactionPickerOpen, () => !IsOptimistic);
        ReactCommand = new AsyncRelayCommand<string>(ReactAsync);
        EditCommand = new RelayCommand(BeginEdit);
        SaveEditCommand = new AsyncRelayCommand(SaveEditAsync);
        CancelEditCommand = new RelayCommand(() => IsEditing = false);
        DeleteCommand = new AsyncRelayCommand(DeleteAsync);
        // Runs last because it needs _currentUserSub and the initialised Reactions collection.
        BuildReactions();
    }

    /// <summary>Shown dimmed until the server's copy replaces it.</summary>
    public bool IsOptimistic { get; }

    public UserContextMenuViewModel? UserContextMenu { get; }

    public AttachmentViewModel? Attachment { get; }

    public string AvatarColor { get; }

    /// <summary>
    /// The first UTF-16 character, upper-cased; "?" when the name is empty.
    /// </summary>
    public string AvatarLetter => string.IsNullOrEmpty(DisplayName) ? "?" : DisplayName[..1].ToUpperInvariant();

    public bool IsMine => Message.AuthorSub.Sub == _currentUserSub;

    /// <summary>
    /// Converts to local time in 24-hour form, e.g. "14:05".
    /// </summary>
    public string HoverTimeText => Message.CreatedAtUtc.ToLocalTime().ToString("HH:mm");

    public bool IsEdited => Message.EditedAtUtc != null;

    public bool HasReferencedMessage => Message.ReplyToId != null;

    public string ReferencedAuthorName => Referenced?.DisplayName ?? "Unknown";

    public string ReferencedText => Referenced?.Message.Content.Text ?? "Original message not loaded or deleted";

    public bool IsNotEditing => !IsEditing;

    public bool IsTruncated => Message.Content.Text.Length > MaxShownLength;

    /// <summary>The text as shown: cut at <see cref="MaxShownLength"/> characters.</summary>
    public string Text => IsTruncated ? Message.Content.Text[..MaxShownLength] + "…" : Message.Content.Text;

    /// <summary>
    /// N0 adds the current culture's group separators, e.g. "4,000 of 10,000".
    /// </summary>
    public string? TruncationNotice => IsTruncated
        ? $"Shortened: {MaxShownLength:N0} of {Message.Content.Text.Length:N0} characters shown. Copy takes the whole text."
        : null;

    /// <summary>
    /// Judged on the shown text, so markdown that appears only after the cut does not switch the
    /// kind.
    /// </summary>
    public MessageTextKind TextKind => KindOf(Text);

    /// <summary>
    /// Empty text (an attachment-only message) shows no text block; neither pattern can match an
    /// empty string.
    /// </summary>
    public bool ShowPlainText => TextKind == MessageTextKind.Plain && Text.Length > 0;

    public bool ShowUrlText => TextKind == MessageTextKind.Url;

    public bool ShowMarkdown => TextKind == MessageTextKind.Markdown;

    public bool CanEdit => IsMine && !IsOptimistic;

    public bool CanDelete => IsMine && !IsOptimistic;

    public ObservableCollection<ReactionGroupViewModel> Reactions { get; } = new();

    public IRelayCommand ReplyCommand { get; }
    public IRelayCommand AddReactionCommand { get; }
    public IAsyncRelayCommand<string> ReactCommand { get; }
    public IRelayCommand EditCommand { get; }
    public IAsyncRelayCommand SaveEditCommand { get; }
    public IRelayCommand CancelEditCommand { get; }
    public IAsyncRelayCommand DeleteCommand { get; }

    /// <summary>
    /// Markdown when the text uses markdown syntax (emphasis, code, links, headings, lists, quotes),
    /// else Url when it holds an http(s) link, else Plain.
    /// </summary>
    public static MessageTextKind KindOf(string text) =>
        MarkdownPattern.IsMatch(text) ? MessageTextKind.Markdown
        : UrlPattern.IsMatch(text) ? MessageTextKind.Url
        : MessageTextKind.Plain;

    /// <summary>Takes the server's newer copy of the message (edit, reactions).</summary>
    public void Update(Message message)
    {
        Message = message;
        BuildReactions();
    }

    public void SetAuthor(string displayName, string? roleName, string? roleColor)
    {
        DisplayName = displayName;
        RoleName = roleName;
        RoleColor = roleColor;
    }

    /// <summary>Adds this user's reaction with that emoji, or takes it back when it is there.</summary>
    public async Task ToggleReactionAsync(string emoji, bool isMine)
    {
        // isMine chooses removal or addition. The server's returned copy replaces the message, and
        // the groups are rebuilt with fresh counts. On failure the row keeps its old state.
        try
        {
            Update(isMine
                ? await _messageService.RemoveReactionAsync(Message.Id, emoji)
                : await _messageService.AddReactionAsync(Message.Id, emoji));
        }
        catch (Exception ex)
        {
            _toastService.Enqueue("Reaction failed", ex.Message);
        }
    }

    private void BuildReactions()
    {
        // Groups are recreated, not patched. Reactions with no users are skipped. Each group
        // captures whether this user reacted at build time and passes that back to
        // ToggleReactionAsync.
        Reactions.Clear();
        foreach (Reaction reaction in Message.Reactions.Where(r => r.UserSubs.Count > 0))
        {
            Reactions.Add(new ReactionGroupViewModel(
                reaction.Emoji, reaction.UserSubs.Count, reaction.UserSubs.Contains(_currentUserSub), ToggleReactionAsync));
        }
    }

    private async Task ReactAsync(string? emoji)
    {
        // Closes the picker even when no emoji was chosen.
        IsReactionPickerOpen = false;
        if (!string.IsNullOrEmpty(emoji))
        {
            // Picking an emoji this user already reacted with removes that reaction instead of
            // adding a duplicate.
            await ToggleReactionAsync(emoji, Reactions.Any(r => r.DisplayText == emoji && r.IsMine));
        }
    }

    private void BeginEdit()
    {
        // Starts from the full stored text, not the truncated Text.
        EditText = Message.Content.Text;
        IsEditing = true;
    }

    /// <summary>An unchanged text just closes the editor; an empty one is not sent unless a file is attached.</summary>
    private async Task SaveEditAsync()
    {
        string text = EditText.Trim();
        // Compares the trimmed text, so "hello " against a stored "hello" closes the editor
        // without a request.
        if (text == Message.Content.Text)
        {
            IsEditing = false;
            return;
        }

        // Stays in the editor with no request and no toast.
        if (text.Length == 0 && Message.Content.AttachmentUrl == null)
        {
            return;
        }

        IsSavingEdit = true;
        try
        {
            // The with expression keeps the attachment and other content fields. The editor closes
            // only after success, so a failure keeps the edited text open for another try.
            Update(await _messageService.EditAsync(Message.Id, Message.Content with { Text = text }));
            IsEditing = false;
        }
        catch (Exception ex)
        {
            _toastService.Enqueue("Edit failed", ex.Message);
        }
        finally
        {
            IsSavingEdit = false;
        }
    }

    /// <summary>The row leaves the list when the server's deletion notice arrives.</summary>
    private async Task DeleteAsync()
    {
        try
        {
            // The row is not removed here; it stays until a deletion notice arrives.
            await _messageService.DeleteAsync(Message.Id);
        }
        catch (Exception ex)
        {
            _toastService.Enqueue("Delete failed", ex.Message);
        }
    }
}
