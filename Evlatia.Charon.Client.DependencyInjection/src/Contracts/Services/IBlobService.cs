/*
 * Declares attachment blob operations: requesting an upload ticket for a byte size with an
 * optional file name, and turning a blob id into a download URL.
 */
using Evlatia.Charon.Client.DependencyInjection.Models;

namespace Evlatia.Charon.Client.DependencyInjection.Contracts.Services;

public interface IBlobService
{
    Task<AttachmentUploadTicket> PrepareAttachmentUploadAsync(
        long fileSizeBytes,
        string? fileName = null,
        CancellationToken cancellationToken = default);

    Task<string> GetAttachmentDownloadUrlAsync(string blobId, CancellationToken cancellationToken = default);
}
