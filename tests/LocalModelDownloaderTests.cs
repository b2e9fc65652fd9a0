/*
 * Tests LocalModelDownloader against sandboxed folders and a loopback HTTP server. The tests cover
 * when a download is needed, the checks on hash and size, HTTP errors, skipping a model that is
 * already present, and cleanup after cancellation.
 */
using System.Security.Cryptography;
using FortuneKit.LocalAi;
using Xunit;

/// <summary>
/// Sandbox rewrites XDG_DATA_HOME for the whole process, so this class shares the serial collection
/// with the locator tests.
/// </summary>
[Collection("process environment")]
public class LocalModelDownloaderTests
{
    /// <summary>
    /// Random 3,000,000-byte body; the stalled server sends only 1,500,000 bytes of it before
    /// waiting.
    /// </summary>
    private static readonly byte[] Body = RandomNumberGenerator.GetBytes(3_000_000);

    private sealed class ProgressProbe(Action<double> onReport) : IProgress<double>
    {
        public void Report(double value) => onReport(value);
    }

    [Fact]
    public void NeedsDownload_only_with_a_url_and_no_model()
    {
        using var sandbox = new Sandbox();

        Assert.True(new LocalModelDownloader(sandbox.Options("http://127.0.0.1/model.gguf")).NeedsDownload());
        // With no URL configured there is nothing to fetch, so no download is needed.
        Assert.False(new LocalModelDownloader(sandbox.Options()).NeedsDownload());
        Sandbox.WriteFile(sandbox.Shared, "model.gguf");
        // A model.gguf already in the shared folder makes a download unnecessary, even with a URL.
        Assert.False(new LocalModelDownloader(sandbox.Options("http://127.0.0.1/model.gguf")).NeedsDownload());
    }

    [Fact]
    public async Task Download_with_the_right_sha256_lands_at_the_target()
    {
        using var sandbox = new Sandbox();
        using var server = new LoopbackServer(Body);
        // The expected hash is the lowercase hex SHA-256 of the exact body the server sends.
        var downloader = new LocalModelDownloader(sandbox.Options(server.Url, Convert.ToHexStringLower(SHA256.HashData(Body))));
        List<double> reports = [];

        Assert.True(await downloader.DownloadAsync(new ProgressProbe(reports.Add)));

        Assert.Equal(Body, File.ReadAllBytes(downloader.TargetPath!));
        // The final progress report must be exactly 1.0, not just close to it.
        Assert.Equal(1.0, reports[^1]);
        Assert.True(downloader.IsModelPresent());
    }

    [Fact]
    public async Task Download_with_a_wrong_size_leaves_nothing()
    {
        using var sandbox = new Sandbox();
        using var server = new LoopbackServer(Body);
        // A size one byte larger than the body makes the check fail after the transfer.
        var downloader = new LocalModelDownloader(sandbox.Options(server.Url, sizeBytes: Body.Length + 1));

        Assert.False(await downloader.DownloadAsync());

        Assert.False(File.Exists(downloader.TargetPath));
        // A failed size check must remove the .part file and must not leave a target file.
        Assert.False(File.Exists(downloader.TargetPath + ".part"));
    }

    [Fact]
    public async Task Download_with_an_http_error_returns_false()
    {
        using var sandbox = new Sandbox();
        using var server = new LoopbackServer(Body, status: 404);

        Assert.False(await new LocalModelDownloader(sandbox.Options(server.Url)).DownloadAsync());
    }

    [Fact]
    public async Task Download_with_a_model_present_makes_no_request()
    {
        using var sandbox = new Sandbox();
        using var server = new LoopbackServer(Body);
        Sandbox.WriteFile(sandbox.Shared, "model.gguf");

        Assert.True(await new LocalModelDownloader(sandbox.Options(server.Url)).DownloadAsync());
        // The server's counter proves the early return happened before any HTTP call.
        Assert.Equal(0, server.Requests);
    }

    [Fact]
    public async Task Download_cancelled_throws_and_leaves_no_part_file()
    {
        using var sandbox = new Sandbox();
        using var server = new LoopbackServer(Body, stall: true);
        using var cts = new CancellationTokenSource();
        var downloader = new LocalModelDownloader(sandbox.Options(server.Url));

        // The first progress report cancels the token while the server is stalled mid-body.
        // ThrowsAnyAsync also accepts subclasses such as TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => downloader.DownloadAsync(new ProgressProbe(_ => cts.Cancel()), cts.Token));

        Assert.False(File.Exists(downloader.TargetPath + ".part"));
    }
}
