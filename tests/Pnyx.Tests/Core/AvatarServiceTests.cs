/*
 * Uploads an avatar through the user service's ticket flow and checks that IAvatarService resolves
 * its blob id to a URL serving the same bytes, and reuses that URL until the cached expiry time
 * has passed. The cache is reached by reflection on the private _cache field, so an entry can be
 * replaced with one that is still valid or already expired. If that field is renamed or its type
 * changes, Cache fails with a null reference or an invalid cast.
 */
using System.Collections.Concurrent;
using System.Reflection;
using Evlatia.Charon.Client.DependencyInjection.Contracts.Services;
using Pnyx.Core.Avatars;
using Xunit;

namespace Pnyx.Tests.Core;

public sealed class AvatarServiceTests
{
    private static readonly byte[] Png = [0x89, 0x50, 0x4E, 0x47, 1, 2, 3];

    /// <summary>Sets an avatar the way the profile page does: ticket, PUT, confirm.</summary>
    private static async Task<string> UploadAvatarAsync(CoreHost host)
    {
        var users = host.Get<IUserService>();
        // The ticket gives the HTTP method, upload URL and blob id; the bytes go straight to that
        // URL, then ConfirmAvatarAsync sets the avatar and returns the user's new blob id.
        var ticket = await users.PrepareAvatarUploadAsync(Png.Length, CoreHost.Ct);
        using var http = new HttpClient();
        using var content = new ByteArrayContent(Png);
        (await http.SendAsync(new HttpRequestMessage(new HttpMethod(ticket.Method), ticket.UploadUrl) { Content = content },
            CoreHost.Ct)).EnsureSuccessStatusCode();
        return (await users.ConfirmAvatarAsync(ticket.BlobId, CoreHost.Ct)).AvatarBlobId!;
    }

    /// <summary>The service's private cache, to age an entry without waiting 25 minutes.</summary>
    private static ConcurrentDictionary<string, (string Url, DateTimeOffset Expires)> Cache(IAvatarService service) =>
        (ConcurrentDictionary<string, (string, DateTimeOffset)>)service.GetType()
            .GetField("_cache", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(service)!;

    [Fact]
    public async Task ResolveUrl_GivesTheRedirectUrl_WhichServesTheAvatar_CachedUntilItExpires()
    {
        await using var host = await CoreHost.StartAsync();
        await host.ConnectAsync();
        var blobId = await UploadAvatarAsync(host);
        var avatars = host.Get<IAvatarService>();
        var cache = Cache(avatars);

        var url = await avatars.ResolveUrlAsync(blobId, CoreHost.Ct);

        using var http = new HttpClient();
        // The resolved URL serves exactly the bytes that were uploaded.
        Assert.Equal(Png, await http.GetByteArrayAsync(url, CoreHost.Ct));
        Assert.Equal(url, cache[blobId].Url);
        // An entry still valid for a minute is returned unchanged, which the made-up URL proves.
        cache[blobId] = ("http://127.0.0.1/cached", DateTimeOffset.UtcNow.AddMinutes(1));
        Assert.Equal("http://127.0.0.1/cached", await avatars.ResolveUrlAsync(blobId, CoreHost.Ct));
        // An entry that expired a second ago is ignored and resolved again, giving back the real
        // URL.
        cache[blobId] = ("http://127.0.0.1/expired", DateTimeOffset.UtcNow.AddSeconds(-1));
        Assert.Equal(url, await avatars.ResolveUrlAsync(blobId, CoreHost.Ct));
    }

    /// <summary>
    /// Without sign-in, both an empty id and a non-empty one give null, and neither leaves an entry
    /// in the cache.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("0123456789abcdef")]
    public async Task WithoutPrincipalOrId_GivesNull_AndCachesNothing(string blobId)
    {
        await using var host = new CoreHost(); // not signed in
        var avatars = host.Get<IAvatarService>();

        Assert.Null(await avatars.ResolveUrlAsync(blobId, CoreHost.Ct));
        Assert.Empty(Cache(avatars));
    }
}
