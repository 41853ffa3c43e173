namespace Evlatia.Charon.Client.DependencyInjection.Models;

/// <summary>Single-step upload descriptor returned by the Charon gateway.</summary>
/// <param name="BlobId">Charon blob identifier.</param>
/// <param name="StableUrl">Stable URL for the uploaded blob once ready.</param>
/// <param name="UploadUrl">PUT endpoint where the file bytes must be sent.</param>
/// <param name="Method">HTTP method to use for the upload (always "PUT" today).</param>
/// <param name="RequiredHeaders">
/// Headers that must be included on the upload request (<c>Content-Type</c> and
/// <c>Content-Length</c>). A reference implementation must copy these verbatim; it must not
/// add or remove entries.
/// </param>
public record AttachmentUploadTicket(
    string BlobId,
    string StableUrl,
    string UploadUrl,
    string Method,
    IReadOnlyDictionary<string, string> RequiredHeaders);
