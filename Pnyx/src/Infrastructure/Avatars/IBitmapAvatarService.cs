using Avalonia.Media.Imaging;

namespace Pnyx.Infrastructure.Avatars;

/// <summary>
/// Loads a user's avatar as a bitmap.
/// </summary>
public interface IBitmapAvatarService
{
    /// <summary>
    /// The avatar of that blob id, or null for no id or a failed load.
    /// </summary>
    Task<Bitmap?> ResolveAsync(string? blobId);
}
