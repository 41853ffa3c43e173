/*
 * Uploads 200,000 random bytes through IFileUploadService and checks the stable attachment URL it
 * returns, its progress reports, and that a fresh download link from IMediaService serves the same
 * bytes.
 */
using Pnyx.Core.Media;
using Pnyx.Core.Uploads;
using Xunit;

namespace Pnyx.Tests.Core;

public sealed class FileUploadServiceTests
{
    /// <summary>Records reports as they come (Progress&lt;T&gt; would post them later).</summary>
    private sealed class Recorder : IProgress<double>
    {
        public List<double> Values { get; } = [];
        public void Report(double value) => Values.Add(value);
    }

    [Fact]
    public async Task Upload_SendsTheBytesWithTheTicket_ReportsProgress_AndReturnsTheStableUrl()
    {
        await using var host = await CoreHost.StartAsync();
        await host.ConnectAsync();
        // Sized so the assert below can require at least one report strictly between 0 and 1.
        var bytes = new byte[200_000];
        Random.Shared.NextBytes(bytes);
        var progress = new Recorder();

        var stableUrl = await host.Get<IFileUploadService>().UploadAsync("data.bin", bytes.Length, new MemoryStream(bytes),
            "application/octet-stream", progress, CoreHost.Ct);

        Assert.StartsWith(host.CharonUrl + "/blobs/attachments/", stableUrl);
        // Progress starts at exactly 0, ends at exactly 1 and never goes down, which comparing the
        // list with its sorted copy shows.
        Assert.Equal(0, progress.Values[0]);
        Assert.Equal(1, progress.Values[^1]);
        Assert.Contains(progress.Values, v => v is > 0 and < 1);
        Assert.Equal(progress.Values.Order(), progress.Values);
        var fresh = await host.Get<IMediaService>().GetFreshDownloadUrlAsync(stableUrl, CoreHost.Ct);
        using var http = new HttpClient();
        Assert.Equal(bytes, await http.GetByteArrayAsync(fresh, CoreHost.Ct));
    }
}
