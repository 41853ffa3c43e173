namespace Pnyx.Core.Uploads;

/// <summary>
/// Uploads a file and returns the resource URL to refer to it.
/// </summary>
public interface IFileUploadService
{
    /// <summary>
    /// Uploads <paramref name="content"/> and returns its resource URL. Reports upload progress
    /// via <paramref name="progress"/>.
    /// </summary>
    Task<string> UploadAsync(string fileName, long fileSizeBytes, Stream content, string contentType,
        IProgress<double>? progress = null, CancellationToken cancellationToken = default);
}
