/*
 * Checks that IMediaService turns a stable attachment URL into name, size, content type and media
 * kind, and into a fresh download link that serves the file. Without sign-in there is no fresh
 * link, so the name falls back to the URL's last segment, the size is 0, the type null, and the
 * kind follows the extension.
 */
using Pnyx.Core.Media;
using Pnyx.Core.Uploads;
using Xunit;

namespace Pnyx.Tests.Core;

public sealed class MediaServiceTests
{
    [Fact]
    public async Task Resolve_GivesNameSizeAndType_AndFreshUrlServesTheFile()
    {
        await using var host = await CoreHost.StartAsync();
        await host.ConnectAsync();
        byte[] bytes = [1, 2, 3, 4, 5, 6, 7, 8, 9];
        var stableUrl = await host.Get<IFileUploadService>().UploadAsync("Clip.MP4", bytes.Length, new MemoryStream(bytes),
            "video/mp4", cancellationToken: CoreHost.Ct);
        var media = host.Get<IMediaService>();

        var info = await media.ResolveAsync(stableUrl, CoreHost.Ct);
        var fresh = await media.GetFreshDownloadUrlAsync(stableUrl, CoreHost.Ct);

        // The name keeps its case, Clip.MP4, and is still classed as video; the upper-case JPG
        // case below shows the same for images.
        Assert.Equal(new MediaInfo(stableUrl, "Clip.MP4", bytes.Length, "video/mp4", MediaType.Video), info);
        // The fresh link differs from the stable URL, and an unknown blob gives null rather than
        // an exception.
        Assert.NotEqual(stableUrl, fresh);
        using var http = new HttpClient();
        Assert.Equal(bytes, await http.GetByteArrayAsync(fresh, CoreHost.Ct));
        Assert.Null(await media.GetFreshDownloadUrlAsync(host.CharonUrl + "/blobs/attachments/unknown", CoreHost.Ct));
    }

    /// <summary>Not signed in, so no fresh link: the name comes from the URL and the size is unknown.</summary>
    [Theory]
    [InlineData("photo.JPG", MediaType.Image)]
    [InlineData("talk.mkv", MediaType.Video)]
    [InlineData("song.opus", MediaType.Audio)]
    [InlineData("notes.txt", MediaType.File)]
    [InlineData("blob-without-extension", MediaType.File)]
    public async Task WithoutFreshUrl_FallsBackToTheUrlsLastSegment(string name, MediaType type)
    {
        // No servers and no sign-in, so no fresh link can be fetched.
        await using var host = new CoreHost();
        var url = "http://127.0.0.1:5070/blobs/attachments/" + name;

        var info = await host.Get<IMediaService>().ResolveAsync(url, CoreHost.Ct);

        Assert.Equal(new MediaInfo(url, name, 0, null, type), info);
        Assert.Null(await host.Get<IMediaService>().GetFreshDownloadUrlAsync(url, CoreHost.Ct));
    }
}
