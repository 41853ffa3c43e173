/*
 * Exercises the client services end to end, as the program registers them. Each test gets its own
 * sign-in server, started with home's public key, the name alice and a 61-second token lifetime,
 * plus a Charon host whose issuer is that sign-in server, and a provider built by Compose. Tests
 * that need a second user call ConnectAsync, which connects alice through the services and then
 * opens bob's raw client. Events are captured by passing Next<T>.Set as the handler and awaiting
 * WaitAsync, and eventual state is polled by WaitUntilAsync. ResolverCacheFile reads and rewrites
 * the resolver cache on disk, so the tests that use it run in one non-parallel collection.
 */
using System.Text.Json;
using Evlatia.Charon.Client;
using Evlatia.Charon.Client.Authentication;
using Evlatia.Charon.Client.Authentication.SymeRen;
using Evlatia.Charon.Client.DependencyInjection;
using Evlatia.Charon.Client.DependencyInjection.Contracts.Services;
using Evlatia.Charon.Client.DependencyInjection.Models;
using Evlatia.Charon.Client.Models;
using Evlatia.Hermes.Core;
using Microsoft.Extensions.DependencyInjection;
using Pnyx.Tests.Charon;
using Pnyx.Tests.Symeren;
using Xunit;

namespace Pnyx.Tests.Services;

/// <summary>
/// The client services as the program registers them (AddEvlatiaServices + AddEvlatiaSymeRen),
/// against the sign-in and Charon stand-ins; bob is a second, raw client.
/// </summary>
[Collection(nameof(ResolverCacheFile))]
public sealed class ClientServicesTests(SymerenHome home) : IAsyncLifetime
{
    /// <summary>
    /// Ties every awaited call and delay to xUnit's per-test cancellation token, so an aborted run
    /// stops pending work.
    /// </summary>
    private static CancellationToken Cancel => TestContext.Current.CancellationToken;
    /// <summary>
    /// These fields are assigned in InitializeAsync, which runs before each test, hence the null!
    /// initializers; _bob stays null unless the test calls ConnectAsync.
    /// </summary>
    private SignInServer _signIn = null!;
    private CharonHost _charon = null!;
    private ServiceProvider _services = null!;
    private ClientWsClient _bob = null!;

    /// <summary>
    /// Resolved again on every access. Tests subscribe through one access and connect through
    /// another, so they rely on the provider returning the same instance each time.
    /// </summary>
    private IConnectionService Connection => _services.GetRequiredService<IConnectionService>();

    public async ValueTask InitializeAsync()
    {
        // With a 61-second lifetime and renewal 60 s before expiry, the first renewal falls about
        // 1 s after sign-in, inside WaitUntilAsync's 5-second limit.
        _signIn = await SignInServer.StartAsync("--key", home.PublicKeyPath, "--name", "alice", "--token-lifetime", "61");
        // Must start after the sign-in server, because its URL is passed in as the issuer.
        _charon = await CharonHost.StartAsync(_signIn.Url);
        // Only builds the provider; nothing connects until a test calls ConnectAsync.
        _services = Compose(_charon.Url);
    }

    /// <summary>
    /// Alice connects through the services first, so she is the server's owner; then bob.
    /// </summary>
    private async Task ConnectAsync()
    {
        await Connection.ConnectAsync(Cancel);
        // Bob's token comes from CharonHost.TokenFor rather than the sign-in server; its subject
        // bob-sub is the id the tests later move, kick, add to a role and see typing.
        _bob = await _charon.ConnectAsync(CharonHost.TokenFor("bob-sub", "bob"));
    }

    public async ValueTask DisposeAsync()
    {
        // Teardown runs in the reverse order of InitializeAsync: the services are disposed first,
        // then the Charon host they talk to, then the sign-in server the host names as issuer.
        await _services.DisposeAsync();
        await _charon.DisposeAsync();
        await _signIn.DisposeAsync();
    }

    /// <summary>
    /// Only ClientOptions.BaseUri is overridden. The stale-resolver test also uses Compose to build
    /// a second, independent provider against another host.
    /// </summary>
    private static ServiceProvider Compose(Uri server) => new ServiceCollection()
        .AddEvlatiaServices(c => c.ClientOptions.BaseUri = server)
        .AddEvlatiaSymeRen()
        .BuildServiceProvider();

    [Fact]
    public async Task Connect_DiscoversSignsInCachesResolver_AndRenewsToken()
    {
        // Subscribing before ConnectAsync is what lets the first awaited state be Connecting
        // rather than a later one.
        var states = new Next<ConnectionState>();
        Connection.ConnectionStateChanged += states.Set;

        await Connection.ConnectAsync(Cancel);

        Assert.Equal(ConnectionState.Connecting, await states.WaitAsync());
        Assert.Equal(ConnectionState.Connected, await states.WaitAsync());
        Assert.True(Connection.IsReady);
        var principal = Connection.Principal!;
        Assert.Equal("alice", _services.GetRequiredService<IUserService>().CurrentUser.Name.Name);
        // The cache entry is looked up by Key, so after a successful connect the entry for this
        // server names the resolver "symeren".
        Assert.Equal("symeren", ResolverCacheFile.Read()[ResolverCacheFile.Key(_charon.Url)].ResolverName);
        // The token expires in 61 s and is renewed 60 s before that.
        await WaitUntilAsync(() => Connection.Principal!.Token != principal.Token);
    }

    [Fact]
    public async Task Connect_StaleCachedResolverIsEvicted_UnknownIssuerIsRefused()
    {
        // Seeds the cache with resolver "gone" for this server. Connecting still succeeds, and the
        // entry now names symeren, so the unusable entry was replaced.
        ResolverCacheFile.Write(_charon.Url, _signIn.Url, "gone");
        await Connection.ConnectAsync(Cancel);
        Assert.Equal("symeren", ResolverCacheFile.Read()[ResolverCacheFile.Key(_charon.Url)].ResolverName);

        // The Charon stand-in names an issuer that serves no sign-in discovery document.
        await using var other = await CharonHost.StartAsync("http://127.0.0.1:9");
        // A separate provider, disposed at the end of this test by await using; _services is
        // untouched.
        await using var services = Compose(other.Url);
        var connection = services.GetRequiredService<IConnectionService>();
        await Assert.ThrowsAsync<UnresolvableIssuerException>(() => connection.ConnectAsync(Cancel));
        // After the refused connect the service is back in Disconnected, not left in Connecting.
        Assert.Equal(ConnectionState.Disconnected, connection.State);
    }

    [Fact]
    public async Task Channels_ListCreateModifyReorderDelete_WithVoiceMembersAndPendingJoin()
    {
        await ConnectAsync();
        var channels = _services.GetRequiredService<IChannelService>();
        // Single fails the test unless exactly one voice channel is seeded.
        var voice = channels.Channels.Single(c => c.Channel.Type == ChannelType.Voice).Channel;
        // Reads the live list on each call, so WaitUntilAsync sees updates as they arrive.
        ChannelView? Find(ChannelId id) => channels.Channels.SingleOrDefault(c => c.Channel.Id == id);

        var created = new Channel(new ChannelId(Guid.NewGuid()), "random", ChannelType.Text, 2);
        await channels.CreateAsync(created, Cancel);
        // CreateAsync returning does not mean the list already holds the channel, hence the poll;
        // the same holds after modify, reorder and delete.
        await WaitUntilAsync(() => Find(created.Id) is not null);
        await channels.ModifyAsync(created with { Name = "renamed" }, Cancel);
        await WaitUntilAsync(() => Find(created.Id)?.Channel.Name == "renamed");
        await channels.ReorderAsync([new ChannelSort(created.Id, 0), new ChannelSort(voice.Id, 1)], Cancel);
        await WaitUntilAsync(() => Find(created.Id)?.Channel.Position == 0);

        // The placeholder shows as soon as the join is asked for, before the server answers.
        ChannelView? asked = null;
        // The handler is removed right after the join is started and before it is awaited, so only
        // lists raised before the call first yields are seen; ??= keeps the first of them.
        Action<IReadOnlyList<ChannelView>> first = list => asked ??= list.Single(c => c.Channel.Id == voice.Id);
        channels.ChannelsChanged += first;
        var join = channels.JoinVoiceChannelAsync(voice.Id.Id.ToString(), false, false, Cancel);
        channels.ChannelsChanged -= first;
        Assert.True(asked!.VoiceMembers.Single().IsPending);
        var result = await join;
        // Waits until the pending entry is replaced by one carrying the session id from the
        // server's reply.
        await WaitUntilAsync(() => Find(voice.Id)!.VoiceMembers.Single().SessionId == result.SessionId);
        Assert.Equal("alice", Find(voice.Id)!.VoiceMembers.Single().DisplayName);

        await channels.DeleteAsync(created, Cancel);
        await WaitUntilAsync(() => Find(created.Id) is null);
    }

    [Fact]
    public async Task Voice_StateKickMoveLeave_AreForwarded()
    {
        await ConnectAsync();
        var channels = _services.GetRequiredService<IChannelService>();
        var voice = channels.Channels.Single(c => c.Channel.Type == ChannelType.Voice).Channel.Id.Id.ToString();
        // A second voice channel at position 3, used only as the move target.
        var other = new Channel(new ChannelId(Guid.NewGuid()), "Voice 2", ChannelType.Voice, 3);
        await channels.CreateAsync(other, Cancel);
        var joined = new Next<VoiceParticipantJoinedNotification>();
        var left = new Next<VoiceParticipantLeftNotification>();
        var moved = new Next<VoiceMovedNotification>();
        channels.VoiceParticipantJoined += joined.Set;
        channels.VoiceParticipantLeft += left.Set;
        channels.VoiceMoved += moved.Set;

        var bob = await _bob.JoinVoiceChannelAsync(new JoinVoiceChannelRequest(voice, false, false), Cancel);
        Assert.Equal(bob.SessionId, (await joined.WaitAsync()).SessionId);
        var own = await channels.JoinVoiceChannelAsync(voice, false, false, Cancel);
        // The second joined event is for alice's own session; it is awaited but not checked.
        await joined.WaitAsync();
        await channels.UpdateVoiceStateAsync(true, true, false, Cancel);
        await WaitUntilAsync(() => channels.Channels.SelectMany(c => c.VoiceMembers).Single(m => m.SessionId == own.SessionId).IsDeafened);

        // A move asks the moved client to join the other channel; bob's raw client stays put.
        await channels.MoveParticipantAsync("bob-sub", voice, other.Id.Id.ToString(), Cancel);
        // The `is var m` pattern always matches, so this compares the event's session and target
        // channel with bob's session and the other channel.
        Assert.Equal((bob.SessionId, other.Id.Id.ToString()), await moved.WaitAsync() is var m ? (m.SessionId, m.ToChannelId) : default);
        await channels.KickParticipantAsync("bob-sub", voice, Cancel);
        Assert.Equal(bob.SessionId, (await left.WaitAsync()).SessionId);
        await channels.LeaveVoiceChannelAsync(voice, Cancel);

        Assert.Equal(own.SessionId, (await left.WaitAsync()).SessionId);
        // No channel lists members afterwards, so bob's kick and alice's leave both removed their
        // entries.
        Assert.All(channels.Channels, c => Assert.Empty(c.VoiceMembers));
    }

    [Fact]
    public async Task Users_PresenceProfileAvatarAndConfig()
    {
        await ConnectAsync();
        var users = _services.GetRequiredService<IUserService>();
        // Waits for bob's presence and for both users to be known before changing anything.
        await WaitUntilAsync(() => users.OnlineUserIds.Contains("bob-sub") && users.Users.Count == 2);

        await _bob.DisconnectAsync(Cancel);
        await WaitUntilAsync(() => !users.OnlineUserIds.Contains("bob-sub"));
        Assert.Equal("Alice A.", (await users.UpdateProfileAsync(users.CurrentUser with { Name = new UserName("Alice A.") }, Cancel)).Name.Name);
        // The size 3 matches the three bytes "abc" that UploadAsync sends.
        var ticket = await users.PrepareAvatarUploadAsync(3, Cancel);
        await UploadAsync(ticket.UploadUrl, ticket.Method, ticket.RequiredHeaders);
        Assert.Equal(ticket.BlobId, (await users.ConfirmAvatarAsync(ticket.BlobId, Cancel)).AvatarBlobId);
        await WaitUntilAsync(() => users.CurrentUser.AvatarBlobId == ticket.BlobId);
        Assert.Null((await users.RemoveAvatarAsync(Cancel)).AvatarBlobId);
        // No client config has been stored for alice yet, so the first read is null.
        Assert.Null(await users.GetClientConfigAsync(Cancel));
        await users.SetClientConfigAsync("{\"a\":1}", Cancel);
        Assert.Equal("{\"a\":1}", await users.GetClientConfigAsync(Cancel));
    }

    [Fact]
    public async Task Messages_PageSendReplyEditReactReadTyping_AndEvents()
    {
        await ConnectAsync();
        var messages = _services.GetRequiredService<IMessageService>();
        var channel = _services.GetRequiredService<IChannelService>().Channels.Single(c => c.Channel.Type == ChannelType.Text).Channel.Id;
        var received = new Next<MessageNotification>();
        var changed = new Next<Message>();
        var deleted = new Next<MessageDeletedNotification>();
        var typing = new Next<TypingNotification>();
        var mention = new Next<MentionNotification>();
        var unread = new Next<IReadOnlyList<UnreadChannelSummary>>();
        messages.MessageReceived += received.Set;
        messages.MessageChanged += changed.Set;
        messages.MessageDeleted += deleted.Set;
        messages.UserTyping += typing.Set;
        messages.MentionReceived += mention.Set;
        messages.UnreadChannelsChanged += unread.Set;

        // The named cancellationToken argument lets the reply-to parameter keep its default.
        var first = await messages.SendAsync(channel, new MessageContent("first"), cancellationToken: Cancel);
        Assert.Equal(first.Id, (await received.WaitAsync()).Message.Id);
        var reply = await messages.SendAsync(channel, new MessageContent("reply"), first.Id, Cancel);
        Assert.Equal(first.Id, reply.ReplyToId);
        var fromBob = await _bob.SendMessageAsync(channel, new MessageContent("hey @alice"), null, Cancel);
        Assert.Equal(fromBob.Id, (await mention.WaitAsync()).MessageId);
        // One unread channel with a count of 1: bob's mention. Alice's own first and reply
        // messages add nothing.
        Assert.Equal(1, Assert.Single(await unread.WaitAsync()).UnreadCount);
        await messages.MarkAsReadAsync(fromBob.Id, channel, Cancel);
        Assert.Empty(await unread.WaitAsync());

        // With no cursor and a page size of 2, the page holds the two newest messages oldest
        // first; passing page[0].Id as the cursor yields the older one, first.
        var page = await ToListAsync(messages.FetchMessagesAsync(channel, null, 2, Cancel));
        Assert.Equal([reply.Id, fromBob.Id], page.Select(m => m.Id));
        Assert.Equal([first.Id], (await ToListAsync(messages.FetchMessagesAsync(channel, page[0].Id, 2, Cancel))).Select(m => m.Id));

        await messages.EditAsync(first.Id, new MessageContent("edited"), Cancel);
        Assert.Equal("edited", (await changed.WaitAsync()).Content.Text);
        // The reaction's user list holds exactly alice's principal id.
        Assert.Equal([Connection.Principal!.Id], (await messages.AddReactionAsync(fromBob.Id, "🎉", Cancel)).Reactions.Single().UserSubs);
        Assert.Empty((await messages.RemoveReactionAsync(fromBob.Id, "🎉", Cancel)).Reactions);
        await _bob.NotifyTypingAsync(channel, Cancel);
        Assert.Equal("bob-sub", (await typing.WaitAsync()).UserSub.Sub);
        await messages.DeleteAsync(reply.Id, Cancel);
        Assert.Equal(reply.Id, (await deleted.WaitAsync()).MessageId);
        // Alice may delete her own reply, but deleting bob's message is refused with code 403.
        var refused = await Assert.ThrowsAsync<HermesException>(() => messages.DeleteAsync(fromBob.Id, Cancel));
        Assert.Equal(403, refused.Code);
    }

    [Fact]
    public async Task Roles_CreateUpdateReorderDelete_RolesChanged()
    {
        await ConnectAsync();
        var roles = _services.GetRequiredService<IRoleService>();
        var changed = new Next<IReadOnlyList<Role>>();
        roles.RolesChanged += changed.Set;

        // RolesChanged carries the whole role list, so after creation it holds just this role.
        var mods = await roles.CreateAsync(new CustomRole("mods", "#00ff00", [new ManageRolesPermission()]), Cancel);
        Assert.Equal(mods.Id, Assert.Single(await changed.WaitAsync()).Id);
        // `with` copies the role and replaces only Members.
        var updated = await roles.UpdateAsync(mods with { Members = ["bob-sub"] }, Cancel);
        Assert.Equal(["bob-sub"], (await changed.WaitAsync()).Single().Members);
        await roles.ReorderAsync([new RoleSort(mods.Id, 7)], Cancel);
        Assert.Equal(7, (await changed.WaitAsync()).Single().Position);
        await roles.DeleteAsync(updated.Id, Cancel);

        // The last event carries an empty list, and Roles agrees.
        Assert.Empty(await changed.WaitAsync());
        Assert.Empty(roles.Roles);
    }

    [Fact]
    public async Task Blobs_TicketUploadAndDownloadRedirect()
    {
        // Connects without bob; only alice's blob calls are exercised.
        await Connection.ConnectAsync(Cancel);
        var blobs = _services.GetRequiredService<IBlobService>();

        var ticket = await blobs.PrepareAttachmentUploadAsync(3, "notes.txt", Cancel);
        await UploadAsync(ticket.UploadUrl, ticket.Method, ticket.RequiredHeaders);
        var url = await blobs.GetAttachmentDownloadUrlAsync(ticket.BlobId, Cancel);

        using var http = new HttpClient();
        // HttpClient follows redirects by default, so fetching the returned URL yields the
        // uploaded bytes.
        Assert.Equal("abc"u8.ToArray(), await http.GetByteArrayAsync(url, Cancel));
    }

    [Fact]
    public async Task DroppedSocket_Reconnects_AndServicesAreInitializedAgain()
    {
        await Connection.ConnectAsync(Cancel);
        var states = new Next<ConnectionState>();
        Connection.ConnectionStateChanged += states.Set;
        // The port is kept so the replacement host listens where the client reconnects.
        var port = _charon.Url.Port;

        // A new server on the same port: the channels it seeds have new ids.
        await _charon.DisposeAsync();
        // Disposing the host drops the socket. Until the new host is up, the state is Reconnecting
        // and the channel list is empty.
        Assert.Equal(ConnectionState.Reconnecting, await states.WaitAsync());
        Assert.Empty(_services.GetRequiredService<IChannelService>().Channels);
        _charon = await CharonHost.StartAsync(_signIn.Url, $"http://127.0.0.1:{port}");

        Assert.Equal(ConnectionState.Connected, await states.WaitAsync());
        Assert.True(Connection.IsReady);
        // After reconnecting, the channel list is filled again from the new host.
        Assert.Equal(2, _services.GetRequiredService<IChannelService>().Channels.Count);
    }

    [Fact]
    public async Task Disconnect_ResetsEveryService_AndCallsThenFail()
    {
        await Connection.ConnectAsync(Cancel);
        var users = _services.GetRequiredService<IUserService>();

        await Connection.DisconnectAsync(Cancel);

        // Disconnecting resets state and readiness together, and the per-service data is cleared.
        Assert.Equal((ConnectionState.Disconnected, false), (Connection.State, Connection.IsReady));
        Assert.Null(users.CurrentUser);
        Assert.Empty(_services.GetRequiredService<IChannelService>().Channels);
        Assert.Empty(_services.GetRequiredService<IRoleService>().Roles);
        // Calls made while disconnected fail at once with InvalidOperationException, and typing
        // notifications fail the same way.
        var failed = await Assert.ThrowsAsync<InvalidOperationException>(() => users.GetClientConfigAsync(Cancel));
        Assert.Equal("Cannot perform operations while disconnected.", failed.Message);
        await Assert.ThrowsAsync<InvalidOperationException>(() => _services.GetRequiredService<IMessageService>().NotifyTypingAsync(new ChannelId(Guid.NewGuid()), Cancel));
    }

    /// <summary>
    /// Sends the fixed payload "abc" with the ticket's HTTP method, adding the ticket's headers to
    /// the content headers; EnsureSuccessStatusCode throws on any non-2xx reply.
    /// </summary>
    private static async Task UploadAsync(string url, string method, IReadOnlyDictionary<string, string> headers)
    {
        using var http = new HttpClient();
        using var request = new HttpRequestMessage(new HttpMethod(method), url) { Content = new ByteArrayContent("abc"u8.ToArray()) };
        foreach (var (name, value) in headers)
            request.Content.Headers.TryAddWithoutValidation(name, value);
        (await http.SendAsync(request, Cancel)).EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Checks every 20 ms; the assert fails once waited reaches 5000, so at most 250 delays of 20
    /// ms run, and the condition is checked before each of them.
    /// </summary>
    private static async Task WaitUntilAsync(Func<bool> condition)
    {
        for (var waited = 0; !condition(); waited += 20)
        {
            Assert.True(waited < 5000, "The condition did not become true within 5 s.");
            await Task.Delay(20, Cancel);
        }
    }

    /// <summary>
    /// Drains the async sequence in the order it yields items.
    /// </summary>
    private static async Task<List<T>> ToListAsync<T>(IAsyncEnumerable<T> source)
    {
        var list = new List<T>();
        await foreach (var item in source)
            list.Add(item);
        return list;
    }
}

/// <summary>
/// The resolver cache file the client services keep under the application data folder; the tests
/// that touch it run one at a time.
/// </summary>
[CollectionDefinition(nameof(ResolverCacheFile), DisableParallelization = true)]
public static class ResolverCacheFile
{
    /// <summary>
    /// Resolves to evlatia/charon/resolver-cache.json under the current user's application data
    /// folder.
    /// </summary>
    private static string Path => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "evlatia", "charon", "resolver-cache.json");

    public static string Key(Uri server) => server.ToString().TrimEnd('/').ToLowerInvariant();

    /// <summary>
    /// Throws if the file does not exist yet; the null-forgiving operator assumes the file holds a
    /// JSON object.
    /// </summary>
    public static Dictionary<string, Entry> Read() =>
        JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(Path))!;

    /// <summary>
    /// Creates the folder if needed, then overwrites the whole file with a single entry, dropping
    /// entries for any other servers.
    /// </summary>
    public static void Write(Uri server, string issuer, string resolverName)
    {
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
        File.WriteAllText(Path, JsonSerializer.Serialize(new Dictionary<string, Entry> { [Key(server)] = new(issuer, resolverName) }));
    }

    /// <summary>
    /// Serialized with System.Text.Json defaults, so the JSON property names are Issuer and
    /// ResolverName.
    /// </summary>
    public sealed record Entry(string Issuer, string ResolverName);
}
