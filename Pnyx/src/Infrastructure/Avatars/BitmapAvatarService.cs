using Avalonia.Media.Imaging;
using Pnyx.Core.Avatars;

namespace Pnyx.Infrastructure.Avatars;

/// <summary>
/// Resolves the avatar's URL through Pnyx.Core's IAvatarService, then downloads and decodes it.
/// </summary>
public sealed class BitmapAvatarService : IBitmapAvatarService
{
    private readonly IAvatarService _avatarService;
    private readonly IHttpClientFactory _httpClientFactory;

    public BitmapAvatarService(IAvatarService avatarService, IHttpClientFactory httpClientFactory)
    {
        _avatarService = avatarService;
        _httpClientFactory = httpClientFactory;
    }

    public async Task<Bitmap?> ResolveAsync(string? blobId)
    {
        if (string.IsNullOrEmpty(blobId))
        {
            return null;
        }

        try
        {
            string? url = await _avatarService.ResolveUrlAsync(blobId).ConfigureAwait(false);
            if (url == null)
            {
                return null;
            }

            using HttpClient http = _httpClientFactory.CreateClient("EvlatiaCharon");
            byte[] bytes = await http.GetByteArrayAsync(url).ConfigureAwait(false);
            using var stream = new MemoryStream(bytes);
            return new Bitmap(stream);
        }
        catch (Exception)
        {
            // A failed download or an image that does not decode shows the initial instead.
            return null;
        }
    }
}
