namespace Pnyx.Core.Media;

/// <summary>
/// What the message view shows for an attachment: its name, size and kind.
/// </summary>
/// <param name="Url">The attachment URL that was resolved.</param>
/// <param name="FileName">The file's name as the server gives it, else the URL's last segment.</param>
/// <param name="SizeBytes">The file's size; 0 when unknown.</param>
/// <param name="ContentType">The server's content type, if it sent one.</param>
/// <param name="MediaType">The kind of media, from the file name's extension.</param>
public sealed record MediaInfo(string Url, string FileName, long SizeBytes, string? ContentType, MediaType MediaType);
