namespace Evlatia.Charon.Client.DependencyInjection.Models;

/// <summary>Returned by <c>IUserService.PrepareAvatarUploadAsync</c>.</summary>
/// <param name="BlobId">The Charon blob identifier for the uploaded avatar.</param>
/// <param name="StableUrl">
/// The stable URL registered as the user's avatar once the upload completes. Pass its
/// <c>BlobId</c> to <c>IUserService.ConfirmAvatarAsync</c> to activate the new avatar.
/// </param>
/// <param name="UploadUrl">Presigned S3 PUT URL — do not log or share this value.</param>
/// <param name="Method">HTTP method the client must use for the upload (always "PUT").</param>
/// <param name="RequiredHeaders">Headers that must be included on the upload request.</param>
public record AvatarUploadTicket(
    string BlobId,
    string StableUrl,
    string UploadUrl,
    string Method,
    IReadOnlyDictionary<string, string> RequiredHeaders);
