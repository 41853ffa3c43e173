namespace Pnyx.Core.Media;

/// <summary>Resolves media URLs.</summary>
public interface IMediaService
{
    /// <summary>Resolves information about the media at the given URL.</summary>
    Task<MediaInfo> ResolveAsync(string url, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns a fresh download URL for the media as a string; <c>null</c> if it cannot be resolved.
    /// </summary>
    Task<string?> GetFreshDownloadUrlAsync(string url, CancellationToken cancellationToken = default);
}
