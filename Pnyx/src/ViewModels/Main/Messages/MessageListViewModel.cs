using System.Collections.ObjectModel;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Evlatia.Charon.Client.DependencyInjection.Contracts.Services;
using Evlatia.Charon.Client.Models;
using Pnyx.Core.Media;
using Pnyx.Core.Uploads;
using Pnyx.Infrastructure.Avatars;
using Pnyx.ViewModels.Main.Channels;
using Pnyx.ViewModels.Main.Members;
using Pnyx.ViewModels.Main.Shared;
using Pnyx.ViewModels.Main.Toasts;

namespace Pnyx.ViewModels.Main.Messages;

/// <summary>
/// The messages of the selected text channel, oldest first: the newest page on selection, older
/// pages on request, live arrivals, edits and deletions (their events arrive off the UI thread),
/// consecutive messages of one author grouped, and the newest shown marked as read.
/// </summary>
public sealed partial class MessageListViewModel : ViewModelBase
{
    public const int PageSize = 50;

    /// <summary>A message joins the one before it when the same author wrote it within this time.</summary>
    public static readonly TimeSpan GroupWindow = TimeSpan.FromMinutes(5);

    private readonly IMessageService _messageService;
    private readonly IConnectionService _connectionService;
    private readonly IUserService _userService;
    private readonly IRoleService _roleService;
    private readonly IBitmapAvatarService _avatarService;
    private readonly IMediaService _mediaService;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IToastService _toastService;
    private readonly UserContextMenuFactory? _menuFactory;
    private readonly Dictionary<string, Task<Bitmap?>> _avatars = new();
    private readonly Dictionary<string, UserContextMenuViewModel> _menus = new();
    private int _loadVersion;
    private MessageId? _lastMarkedRead;

    /// <summary>The text channel shown; a different channel loads its newest page.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ChannelTitle))]
    private Channel? _channel;

    /// <summary>Whether the server may hold messages older than the first loaded.</summary>
    [ObservableProperty] private bool _hasOlder;

    [ObservableProperty] private bool _isLoadingOlder;

    public MessageListViewModel(
        IMessageService messageService,
        IConnectionService connectionService,
        IUserService userService,
        IRoleService roleService,
        IBitmapAvatarService avatarService,
        IMediaService mediaService,
        IFileUploadService fileUploadService,
        IHttpClientFactory httpClientFactory,
        IToastService toastService,
        UserContextMenuFactory? menuFactory = null)
    {
        _messageService = messageService;
        _connectionService = connectionService;
        _userService = userService;
        _roleService = roleService;
        _avatarService = avatarService;
        _mediaService = mediaService;
        _httpClientFactory = httpClientFactory;
        _toastService = toastService;
        _menuFactory = menuFactory;
        Composer = new MessageComposerViewModel(this, messageService, fileUploadService, toastService);

        // The channel may be selected before the message service is ready; each (re)connection
        // loads the shown channel again, with what came in meanwhile.
        _connectionService.IsReadyChanged += ready =>
        {
            if (ready)
            {
                Dispatcher.UIThread.Post(() => _ = LoadAsync());
            }
        };
        _messageService.MessageReceived += n => Dispatcher.UIThread.Post(() => OnReceived(n.Message));
        _messageService.MessageChanged += m => Dispatcher.UIThread.Post(() => Find(m.Id)?.Update(m));
        _messageService.MessageDeleted += n => Dispatcher.UIThread.Post(() => OnDeleted(n.MessageId));
        _userService.UsersChanged += _ => Dispatcher.UIThread.Post(RefreshAuthors);
        _roleService.RolesChanged += _ => Dispatcher.UIThread.Post(RefreshAuthors);
    }

    public ObservableCollection<MessageItemViewModel> Messages { get; } = new();

    public MessageComposerViewModel Composer { get; }

    public string ChannelTitle => Channel == null ? string.Empty : $"# {Channel.Name}";

    /// <summary>
    /// Same author as the message before, within <see cref="GroupWindow"/>, and not a reply (a
    /// reply shows its author and quote).
    /// </summary>
    public static bool IsGroupedWith(Message? previous, Message message) =>
        previous != null
        && previous.AuthorSub == message.AuthorSub
        && message.ReplyToId == null
        && message.CreatedAtUtc >= previous.CreatedAtUtc
        && message.CreatedAtUtc - previous.CreatedAtUtc < GroupWindow;

    /// <summary>Shows the channel list's selected text channel, now and whenever it changes.</summary>
    public void Follow(ChannelListViewModel channels)
    {
        Channel = channels.SelectedTextChannel;
        channels.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(ChannelListViewModel.SelectedTextChannel))
            {
                Channel = channels.SelectedTextChannel;
            }
        };
    }

    partial void OnChannelChanged(Channel? oldValue, Channel? newValue)
    {
        if (oldValue?.Id != newValue?.Id)
        {
            Composer.Reset();
            _ = LoadAsync();
        }
    }

    /// <summary>Shows the newest page of the channel, dropping what was shown before.</summary>
    public async Task LoadAsync()
    {
        int version = ++_loadVersion;
        Messages.Clear();
        HasOlder = false;
        if (Channel is not { } channel || !_connectionService.IsReady)
        {
            return;
        }

        List<Message>? page = await FetchAsync(channel.Id, null);
        if (page == null || version != _loadVersion)
        {
            return;
        }

        // Rows that came in while the page was on its way stay after it.
        var arrived = Messages.Where(m => page.All(p => p.Id != m.Message.Id)).ToList();
        Messages.Clear();
        foreach (Message message in page)
        {
            Messages.Add(CreateItem(message));
        }

        foreach (MessageItemViewModel item in arrived)
        {
            Messages.Add(item);
        }

        HasOlder = page.Count == PageSize;
        Refresh();
    }

    /// <summary>Puts the page before the oldest shown message on top; the view asks at the top.</summary>
    public async Task LoadOlderAsync()
    {
        if (!HasOlder || IsLoadingOlder || Channel is not { } channel
            || Messages.FirstOrDefault(m => !m.IsOptimistic) is not { } oldest)
        {
            return;
        }

        int version = _loadVersion;
        IsLoadingOlder = true;
        try
        {
            List<Message>? page = await FetchAsync(channel.Id, oldest.Message.Id);
            if (page == null || version != _loadVersion)
            {
                return;
            }

            for (int i = 0; i < page.Count; i++)
            {
                Messages.Insert(i, CreateItem(page[i]));
            }

            HasOlder = page.Count == PageSize;
            Refresh();
        }
        finally
        {
            IsLoadingOlder = false;
        }
    }

    /// <summary>A message being sent, shown dimmed until <see cref="Confirm"/> or <see cref="Discard"/>.</summary>
    internal MessageItemViewModel? AddOptimistic(MessageContent content, MessageId? replyToId)
    {
        if (Channel is not { } channel)
        {
            return null;
        }

        var message = new Message(new MessageId(Guid.NewGuid()), channel.Id, new UserSub(CurrentUserSub), content,
            DateTime.UtcNow, null, replyToId, []);
        MessageItemViewModel item = CreateItem(message, isOptimistic: true);
        Messages.Add(item);
        Refresh();
        return item;
    }

    /// <summary>The server's copy replaces the optimistic row, unless its notice already brought it.</summary>
    internal void Confirm(MessageItemViewModel optimistic, Message sent)
    {
        int index = Messages.IndexOf(optimistic);
        if (index < 0)
        {
            return;
        }

        if (Find(sent.Id) != null)
        {
            Messages.RemoveAt(index);
        }
        else
        {
            Messages[index] = CreateItem(sent);
        }

        Refresh();
    }

    internal void Discard(MessageItemViewModel optimistic)
    {
        Messages.Remove(optimistic);
        Refresh();
    }

    private string CurrentUserSub => _userService.CurrentUser?.Sub.Sub ?? string.Empty;

    private MessageItemViewModel? Find(MessageId id) => Messages.FirstOrDefault(m => m.Message.Id == id && !m.IsOptimistic);

    private async Task<List<Message>?> FetchAsync(ChannelId channelId, MessageId? before)
    {
        try
        {
            var page = new List<Message>();
            await foreach (Message message in _messageService.FetchMessagesAsync(channelId, before, PageSize))
            {
                page.Add(message);
            }

            return page.OrderBy(m => m.CreatedAtUtc).ToList();
        }
        catch (Exception ex)
        {
            _toastService.Enqueue("Could not load messages", ex.Message);
            return null;
        }
    }

    /// <summary>
    /// A new message of the shown channel goes in by time, before the rows still being sent; one
    /// older than the loaded page (a late notice) is left to the older pages.
    /// </summary>
    private void OnReceived(Message message)
    {
        if (message.ChannelId != Channel?.Id || Find(message.Id) != null
            || (HasOlder && Messages.FirstOrDefault()?.Message.CreatedAtUtc > message.CreatedAtUtc))
        {
            return;
        }

        int index = Messages.TakeWhile(m => !m.IsOptimistic && m.Message.CreatedAtUtc <= message.CreatedAtUtc).Count();
        Messages.Insert(index, CreateItem(message));
        Refresh();
    }

    private void OnDeleted(MessageId id)
    {
        if (Find(id) is { } item)
        {
            Messages.Remove(item);
            foreach (MessageItemViewModel reply in Messages.Where(m => m.Referenced == item))
            {
                reply.Referenced = null;
            }

            Refresh();
        }
    }

    /// <summary>Grouping, reply quotes and the read mark after any change of the list.</summary>
    private void Refresh()
    {
        for (int i = 0; i < Messages.Count; i++)
        {
            MessageItemViewModel item = Messages[i];
            item.IsGrouped = IsGroupedWith(i > 0 ? Messages[i - 1].Message : null, item.Message);
            if (item.Message.ReplyToId is { } replyToId && item.Referenced == null)
            {
                item.Referenced = Find(replyToId);
            }
        }

        if (Channel is { } channel && Messages.LastOrDefault(m => !m.IsOptimistic) is { } newest
            && newest.Message.Id != _lastMarkedRead)
        {
            _lastMarkedRead = newest.Message.Id;
            _ = MarkAsReadAsync(newest.Message.Id, channel.Id);
        }
    }

    private async Task MarkAsReadAsync(MessageId messageId, ChannelId channelId)
    {
        try
        {
            await _messageService.MarkAsReadAsync(messageId, channelId);
        }
        catch (Exception)
        {
            // The read mark is set again with the next message shown.
            _lastMarkedRead = null;
        }
    }

    private MessageItemViewModel CreateItem(Message message, bool isOptimistic = false)
    {
        string sub = message.AuthorSub.Sub;
        User? author = _userService.Users.FirstOrDefault(u => u.Sub == message.AuthorSub);
        string displayName = author?.Name.Name ?? sub;
        AttachmentViewModel? attachment = message.Content.AttachmentUrl is { } url
            ? new AttachmentViewModel(url, _mediaService, _httpClientFactory, _toastService)
            : null;
        var item = new MessageItemViewModel(message, CurrentUserSub, displayName, RoleNameOf(sub),
            MemberItemViewModel.RoleColorFor(sub, _roleService.Roles), _messageService, _toastService,
            reply => Composer.ReplyTo = reply, attachment, MenuFor(sub, displayName, author?.AvatarBlobId), isOptimistic);
        if (attachment != null)
        {
            _ = attachment.LoadAsync();
        }

        _ = LoadAvatarAsync(item, author?.AvatarBlobId);
        return item;
    }

    /// <summary>The name of the author's highest role (by Position).</summary>
    private string? RoleNameOf(string userSub) =>
        _roleService.Roles.Where(r => r.Members.Contains(userSub)).MaxBy(r => r.Position)?.Name;

    private UserContextMenuViewModel? MenuFor(string userSub, string displayName, string? avatarBlobId)
    {
        if (_menuFactory == null)
        {
            return null;
        }

        if (!_menus.TryGetValue(userSub, out UserContextMenuViewModel? menu))
        {
            menu = _menuFactory.Create(userSub, displayName, avatarBlobId);
            _menus[userSub] = menu;
        }

        return menu;
    }

    /// <summary>Each avatar is downloaded once and shared by that author's rows.</summary>
    private async Task LoadAvatarAsync(MessageItemViewModel item, string? avatarBlobId)
    {
        if (string.IsNullOrEmpty(avatarBlobId))
        {
            return;
        }

        if (!_avatars.TryGetValue(avatarBlobId, out Task<Bitmap?>? load))
        {
            load = _avatarService.ResolveAsync(avatarBlobId);
            _avatars[avatarBlobId] = load;
        }

        item.AvatarBitmap = await load;
    }

    private void RefreshAuthors()
    {
        foreach (MessageItemViewModel item in Messages)
        {
            string sub = item.Message.AuthorSub.Sub;
            User? author = _userService.Users.FirstOrDefault(u => u.Sub == item.Message.AuthorSub);
            item.SetAuthor(author?.Name.Name ?? sub, RoleNameOf(sub), MemberItemViewModel.RoleColorFor(sub, _roleService.Roles));
        }
    }
}
