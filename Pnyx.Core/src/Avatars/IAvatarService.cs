namespace Pnyx.Core.Avatars;

/// <summary>
/// Resolves a media blob id for an avatar to a fetchable URL.
/// </summary>
public interface IAvatarService
{
    /// <summary>Returns the redirect URL for the avatar blob, or null if it cannot be resolved (not signed in / no redirect).</summary>
    Task<string?> ResolveUrlAsync(string blobId, CancellationToken cancellationToken = default);
}
