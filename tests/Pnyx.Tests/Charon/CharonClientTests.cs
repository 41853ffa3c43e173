using Evlatia.Charon.Client;
using Evlatia.Charon.Client.Models;
using Evlatia.Hermes.Core;
using Pnyx.Tests.Symeren;
using Symeren.Client;
using Xunit;

namespace Pnyx.Tests.Charon;

/// <summary>
/// ClientWsClient against the Charon stand-in, the first client signed in through the sign-in
/// stand-in, a second client watching the notifications.
/// </summary>
public sealed class CharonClientTests(SymerenHome home) : IAsyncLifetime
{
    private static CancellationToken Cancel => TestContext.Current.CancellationToken;
    private SignInServer _signIn = null!;
    private CharonHost _charon = null!;
    private ClientWsClient _alice = null!;
    private ClientWsClient _bob = null!;

    public async ValueTask InitializeAsync()
    {
        _signIn = await SignInServer.StartAsync("--key", home.PublicKeyPath, "--name", "alice");
        _charon = await CharonHost.StartAsync(_signIn.Url);
        var code = await new SymeRenClient(ServerConfiguration.FromString(_signIn.Url)).AuthenticateAsync();
        _alice = await _charon.ConnectAsync(code.Jwt);
        _bob = await _charon.ConnectAsync(CharonHost.TokenFor("bob-sub", "bob"));
    }

    public async ValueTask DisposeAsync()
    {
        await _charon.DisposeAsync();
        await _signIn.DisposeAsync();
    }

    [Fact]
    public async Task Channels_ListCreateRenameDelete_ReachTheOtherClient()
    {
        var changed = new Next<IReadOnlyList<Channel>>();
        var deleted = new Next<ChannelDeletedNotification>();
        _bob.ChannelsChanged += changed.Set;
        _bob.ChannelDeleted += deleted.Set;

        var seeded = await ToListAsync(_alice.GetChannelsAsync(Cancel));
        Assert.Equal([ChannelType.Text, ChannelType.Voice], seeded.Select(c => c.Type));

        var channel = new Channel(new ChannelId(Guid.NewGuid()), "random", ChannelType.Text, 2);
        await _alice.CreateChannelAsync(channel, Cancel);
        Assert.Contains(channel, await changed.WaitAsync());
        await _alice.ModifyChannelAsync(channel with { Name = "renamed" }, Cancel);
        Assert.Equal("renamed", (await changed.WaitAsync()).Single(c => c.Id == channel.Id).Name);
        await _alice.DeleteChannelAsync(channel, Cancel);

        Assert.Equal(channel.Id, (await deleted.WaitAsync()).ChannelId);
        Assert.Equal(seeded, await ToListAsync(_alice.GetChannelsAsync(Cancel)));
    }

    [Fact]
    public async Task Users_ProfileAvatarAndClientConfig()
    {
        var me = await _alice.GetCurrentUserAsync(Cancel);
        Assert.Equal("alice", me.Name.Name);
        Assert.True(me.IsOwner);
        Assert.Equal(2, (await ToListAsync(_alice.GetUsersAsync(Cancel))).Count);
        Assert.Equal(new[] { me.Sub.Sub, "bob-sub" }.Order(), (await _alice.GetOnlineUsersAsync(Cancel)).Order());

        var usersChanged = new Next<IReadOnlyList<User>>();
        _bob.UsersChanged += usersChanged.Set;
        Assert.Equal("Alice A.", (await _alice.ModifyUserAsync(me with { Name = new UserName("Alice A.") }, Cancel)).Name.Name);
        Assert.Contains(await usersChanged.WaitAsync(), u => u.Name.Name == "Alice A.");

        var ticket = await _alice.PrepareAvatarUploadAsync(new PrepareUploadRequest(3, "a.png"), Cancel);
        using var http = new HttpClient();
        using var upload = new HttpRequestMessage(new HttpMethod(ticket.Method), ticket.UploadUrl) { Content = new ByteArrayContent([1, 2, 3]) };
        foreach (var (name, value) in ticket.RequiredHeaders)
            upload.Content.Headers.TryAddWithoutValidation(name, value);
        (await http.SendAsync(upload, Cancel)).EnsureSuccessStatusCode();
        var blobId = ticket.StableUrl.Split('/').Last();
        Assert.Equal(blobId, (await _alice.ConfirmAvatarAsync(blobId, Cancel)).AvatarBlobId);
        Assert.Null((await _alice.RemoveAvatarAsync(Cancel)).AvatarBlobId);

        Assert.Null(await _alice.GetClientConfigAsync(Cancel));
        await _alice.SetClientConfigAsync(new SetClientConfigRequest("{\"theme\":\"dark\"}"), Cancel);
        Assert.Equal("{\"theme\":\"dark\"}", await _alice.GetClientConfigAsync(Cancel));
    }

    [Fact]
    public async Task Voice_JoinStateLeave_ReachTheOtherClient()
    {
        var joined = new Next<VoiceParticipantJoinedNotification>();
        var state = new Next<VoiceStateChangedNotification>();
        var left = new Next<VoiceParticipantLeftNotification>();
        _bob.VoiceParticipantJoined += joined.Set;
        _bob.VoiceStateChanged += state.Set;
        _bob.VoiceParticipantLeft += left.Set;
        var voice = (await ToListAsync(_alice.GetChannelsAsync(Cancel))).Single(c => c.Type == ChannelType.Voice);
        var channelId = voice.Id.Id.ToString();

        var result = await _alice.JoinVoiceChannelAsync(new JoinVoiceChannelRequest(channelId, true, false), Cancel);
        Assert.Equal(result.SessionId, (await joined.WaitAsync()).SessionId);
        Assert.Equal(result.SessionId, (await _bob.GetVoiceChannelStatesAsync(Cancel)).Single(s => s.ChannelId == channelId).Members.Single().SessionId);

        await _alice.UpdateVoiceStateAsync(new UpdateVoiceStateRequest(false, true, false), Cancel);
        var changed = await state.WaitAsync();
        Assert.True(changed is { IsMuted: false, IsDeafened: true });

        await _alice.LeaveVoiceChannelAsync(channelId, Cancel);
        Assert.Equal(result.SessionId, (await left.WaitAsync()).SessionId);
        Assert.DoesNotContain(await _bob.GetVoiceChannelStatesAsync(Cancel), s => s.Members.Count > 0);
    }

    [Fact]
    public async Task Messages_SendPageEditReactDeleteMention()
    {
        var received = new Next<MessageNotification>();
        var changed = new Next<Message>();
        var deletedNote = new Next<MessageDeletedNotification>();
        var mention = new Next<MentionNotification>();
        _bob.MessageReceived += received.Set;
        _bob.MessageChanged += changed.Set;
        _bob.MessageDeleted += deletedNote.Set;
        _bob.MentionReceived += mention.Set;
        var channel = (await ToListAsync(_alice.GetChannelsAsync(Cancel))).Single(c => c.Type == ChannelType.Text).Id;

        var sent = new List<Message>();
        for (var i = 0; i < 5; i++)
            sent.Add(await _alice.SendMessageAsync(channel, new MessageContent($"m{i}"), null, Cancel));
        var reply = await _alice.SendMessageAsync(channel, new MessageContent("hi @bob"), sent[0].Id, Cancel);
        Assert.Equal(sent[0].Id, reply.ReplyToId);
        Assert.Equal(reply.Id, (await mention.WaitAsync()).MessageId);
        Assert.Equal(sent[0].Id, (await received.WaitAsync()).Message.Id);

        var newest = await ToListAsync(_bob.FetchMessagesAsync(channel, null, 3, Cancel));
        Assert.Equal(["m3", "m4", "hi @bob"], newest.Select(m => m.Content.Text));
        var older = await ToListAsync(_bob.FetchMessagesAsync(channel, newest[0].Id, 3, Cancel));
        Assert.Equal(["m0", "m1", "m2"], older.Select(m => m.Content.Text));

        var edited = await _alice.EditMessageAsync(sent[1].Id, new MessageContent("edited"), Cancel);
        Assert.NotNull(edited.EditedAtUtc);
        var reacted = await _bob.AddReactionAsync(sent[1].Id, "👍", Cancel);
        Assert.Equal(["bob-sub"], reacted.Reactions.Single(r => r.Emoji == "👍").UserSubs);
        Assert.Empty((await _bob.RemoveReactionAsync(sent[1].Id, "👍", Cancel)).Reactions);

        await _alice.DeleteMessageAsync(sent[2].Id, Cancel);
        Assert.Equal(sent[2].Id, (await deletedNote.WaitAsync()).MessageId);
        var edit = await _bob.EditMessageAsync(sent[3].Id, new MessageContent("not mine"), Cancel)
            .ContinueWith(t => t.Exception?.InnerException, Cancel);
        Assert.Equal(403, Assert.IsType<HermesException>(edit).Code);
    }

    [Fact]
    public async Task Roles_CreateUpdateReorderDelete_NotifyRolesChanged()
    {
        var changed = new Next<IReadOnlyList<Role>>();
        _bob.RolesChanged += changed.Set;

        var mods = await _alice.CreateRoleAsync(new CustomRole("mods", "#ff0000", [new KickParticipantsPermission()]), Cancel);
        Assert.IsType<KickParticipantsPermission>(Assert.Single((await changed.WaitAsync()).Single().Permissions));
        var admins = await _alice.CreateRoleAsync(new CustomRole("admins", null, []), Cancel);
        await changed.WaitAsync();
        await _alice.UpdateRoleAsync(mods with { Members = ["bob-sub"] }, Cancel);
        Assert.Equal(["bob-sub"], (await changed.WaitAsync()).Single(r => r.Id == mods.Id).Members);
        await _alice.ReorderRolesAsync([new RoleSort(mods.Id, 5), new RoleSort(admins.Id, 1)], Cancel);
        Assert.Equal(5, (await changed.WaitAsync()).Single(r => r.Id == mods.Id).Position);
        await _alice.DeleteRoleAsync(admins.Id, Cancel);

        Assert.Equal([mods.Id], (await changed.WaitAsync()).Select(r => r.Id));
    }

    [Fact]
    public async Task ErrorReply_ThrowsHermesExceptionWithServerCode()
    {
        // bob is not the owner and holds no role: creating a role is refused.
        var refused = await Assert.ThrowsAsync<HermesException>(() => _bob.CreateRoleAsync(new CustomRole("x", null, []), Cancel));
        Assert.Equal(403, refused.Code);
        var unknown = await Assert.ThrowsAsync<HermesException>(() => _alice.DeleteMessageAsync(new MessageId(Guid.NewGuid()), Cancel));
        Assert.Equal(404, unknown.Code);
    }

    [Fact]
    public async Task RefreshToken_SendsTheNewToken()
    {
        await _bob.RefreshTokenAsync(CharonHost.TokenFor("bob-sub", "bob"), Cancel);

        // The server reads the sent token: one of another user is refused.
        var refused = await Assert.ThrowsAsync<HermesException>(() => _bob.RefreshTokenAsync(CharonHost.TokenFor("eve-sub", "eve"), Cancel));
        Assert.Equal(403, refused.Code);
    }

    private static async Task<List<T>> ToListAsync<T>(IAsyncEnumerable<T> source)
    {
        var list = new List<T>();
        await foreach (var item in source)
            list.Add(item);
        return list;
    }
}
