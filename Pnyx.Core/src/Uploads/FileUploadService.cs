using Evlatia.Charon.Client.DependencyInjection.Contracts.Services;

namespace Pnyx.Core.Uploads;

/// <summary>
/// Uploads an attachment with a ticket from <see cref="IBlobService"/>: the bytes go to the
/// ticket's URL with its method and exactly its required headers.
/// </summary>
internal sealed class FileUploadService : IFileUploadService
{
    private readonly IBlobService _blobService;
    private readonly IHttpClientFactory _httpClientFactory;

    public FileUploadService(IBlobService blobService, IHttpClientFactory httpClientFactory)
    {
        _blobService = blobService;
        _httpClientFactory = httpClientFactory;
    }

    /// <summary>
    /// The content type comes from the ticket's headers, so <paramref name="contentType"/> is not sent.
    /// </summary>
    public async Task<string> UploadAsync(string fileName, long fileSizeBytes, Stream content, string contentType,
        IProgress<double>? progress = null, CancellationToken cancellationToken = default)
    {
        var ticket = await _blobService.PrepareAttachmentUploadAsync(fileSizeBytes, fileName, cancellationToken).ConfigureAwait(false);

        using var request = new HttpRequestMessage(new HttpMethod(ticket.Method), ticket.UploadUrl);
        request.Content = new StreamContent(new ProgressStream(content, fileSizeBytes, progress));
        foreach (var (name, value) in ticket.RequiredHeaders)
        {
            // Content-Type and Content-Length belong on the content, not on the request.
            if (!request.Headers.TryAddWithoutValidation(name, value))
                request.Content.Headers.TryAddWithoutValidation(name, value);
        }

        progress?.Report(0);
        using var http = _httpClientFactory.CreateClient("EvlatiaCharon");
        using var response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        progress?.Report(1);
        return ticket.StableUrl;
    }

    /// <summary>
    /// Reads through to the inner stream and reports the share of <c>total</c> read so far.
    /// </summary>
    private sealed class ProgressStream(Stream inner, long total, IProgress<double>? progress) : Stream
    {
        private long _read;

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => total;
        public override long Position { get => _read; set => throw new NotSupportedException(); }

        public override int Read(byte[] buffer, int offset, int count) => Count(inner.Read(buffer, offset, count));

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default) =>
            Count(await inner.ReadAsync(buffer, cancellationToken).ConfigureAwait(false));

        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
            ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

        private int Count(int read)
        {
            _read += read;
            if (read > 0 && total > 0)
                progress?.Report(Math.Min(1.0, (double)_read / total));
            return read;
        }

        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
