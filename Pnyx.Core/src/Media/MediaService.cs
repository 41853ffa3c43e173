using Evlatia.Charon.Client.DependencyInjection.Contracts.Services;

namespace Pnyx.Core.Media;

/// <summary>
/// Resolves attachment URLs through <see cref="IBlobService"/>: a fresh signed link, and the name
/// and size from a HEAD request on it.
/// </summary>
internal sealed class MediaService : IMediaService
{
    private static readonly string[] ImageExtensions = [".png", ".jpg", ".jpeg", ".gif", ".webp", ".bmp"];
    private static readonly string[] VideoExtensions = [".mp4", ".webm", ".mkv", ".mov"];
    private static readonly string[] AudioExtensions = [".mp3", ".wav", ".ogg", ".flac", ".m4a", ".opus"];

    private readonly IBlobService _blobService;
    private readonly IHttpClientFactory _httpClientFactory;

    public MediaService(IBlobService blobService, IHttpClientFactory httpClientFactory)
    {
        _blobService = blobService;
        _httpClientFactory = httpClientFactory;
    }

    /// <summary>
    /// When the link or the HEAD request fails, the name is the URL's last segment and the size 0.
    /// </summary>
    public async Task<MediaInfo> ResolveAsync(string url, CancellationToken cancellationToken = default)
    {
        var fileName = LastSegment(url);
        long size = 0;
        string? contentType = null;
        if (await GetFreshDownloadUrlAsync(url, cancellationToken).ConfigureAwait(false) is { } downloadUrl)
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Head, downloadUrl);
                using var http = _httpClientFactory.CreateClient("EvlatiaCharon");
                using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                {
                    var headers = response.Content.Headers;
                    var name = headers.ContentDisposition?.FileNameStar ?? headers.ContentDisposition?.FileName?.Trim('"');
                    if (!string.IsNullOrEmpty(name))
                        fileName = name;
                    size = headers.ContentLength ?? 0;
                    contentType = headers.ContentType?.MediaType;
                }
            }
            catch (HttpRequestException)
            {
                // The fallback name from the URL stays.
            }
        }

        return new MediaInfo(url, fileName, size, contentType, TypeOf(fileName));
    }

    /// <summary>
    /// The blob id is the URL's last path segment; null when the server gives no link.
    /// </summary>
    public async Task<string?> GetFreshDownloadUrlAsync(string url, CancellationToken cancellationToken = default)
    {
        var blobId = LastSegment(url);
        if (blobId.Length == 0)
            return null;
        try
        {
            return await _blobService.GetAttachmentDownloadUrlAsync(blobId, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException)
        {
            return null;
        }
    }

    private static string LastSegment(string url)
    {
        var path = Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.AbsolutePath : url;
        return Uri.UnescapeDataString(path.Split('/').Last());
    }

    private static MediaType TypeOf(string fileName)
    {
        var extension = Path.GetExtension(fileName).ToLowerInvariant();
        if (ImageExtensions.Contains(extension))
            return MediaType.Image;
        if (VideoExtensions.Contains(extension))
            return MediaType.Video;
        return AudioExtensions.Contains(extension) ? MediaType.Audio : MediaType.File;
    }
}
