/*
 * Server replaces the network: it records every requested URI and answers with a fixed response,
 * so the manifest check and the installer download run against known bytes. Manifest builds the
 * JSON body with the installer name resolved against the feed root. Sync, like the one in the
 * inventory tests, collects progress reports in order.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace Puerto.Tests;

/// <summary>The update manifest, the download and its SHA-256 check, through a test HttpClient.</summary>
public sealed class UpdateTests
{
    sealed class Server(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        /// <summary>
        /// Public so that a test can read which URIs were requested after the call returns.
        /// </summary>
        public readonly List<Uri> Asked = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation)
        {
            Asked.Add(request.RequestUri!);
            return Task.FromResult(answer(request));
        }
    }

    static string Manifest(string version, string installer, string sha) =>
        $"{{\"version\":\"{version}\",\"installer\":\"{new Uri(UpdateFeed.Root, installer)}\",\"sha256\":\"{sha}\"}}";

    static HttpResponseMessage Reply(byte[] body) => new(HttpStatusCode.OK) { Content = new ByteArrayContent(body) };

    [Fact]
    public async Task CheckReadsTheManifest()
    {
        // 64 hex characters, the length of a SHA-256 digest.
        var sha = new string('a', 64);
        using var server = new Server(_ => Reply(Encoding.UTF8.GetBytes(Manifest("1.4.0", "USB-Extraccion-segura-Setup-01.04.00-x64.exe", sha))));
        var release = await UpdateFeed.Check(CancellationToken.None, new HttpClient(server));
        Assert.Equal(new Version(1, 4, 0), release.Version);
        // Check makes exactly one request, for latest.json under the feed root.
        Assert.Equal(new Uri(UpdateFeed.Root, "latest.json"), server.Asked.Single());
        // 1.4.0 is shown as two-digit parts, while 0.9.2 is shown unchanged.
        Assert.Equal("01.04.00", UpdateFeed.DisplayVersion(release.Version));
        Assert.Equal("0.9.2", UpdateFeed.DisplayVersion(new Version(0, 9, 2)));
    }

    [Fact]
    public async Task BadManifestsAreRefused()
    {
        var sha = new string('a', 64);
        // Refused in turn: a two-part version, an installer name that does not follow the expected
        // pattern, a short hash, and a JSON array instead of an object.
        foreach (var body in new[]
        {
            Manifest("1.4", "USB-Extraccion-segura-Setup-1.4-x64.exe", sha),
            Manifest("1.4.0", "otro.exe", sha),
            Manifest("1.4.0", "USB-Extraccion-segura-Setup-1.4.0-x64.exe", "abc"),
            "[]",
        })
            Assert.Throws<InvalidDataException>(() => UpdateFeed.Parse(Encoding.UTF8.GetBytes(body)));
        // One byte past 16 KiB is refused.
        using var large = new Server(_ => Reply(new byte[16 * 1024 + 1]));
        await Assert.ThrowsAsync<InvalidDataException>(() => UpdateFeed.Check(CancellationToken.None, new HttpClient(large)));
        // With no redirect handling in this handler, the 302 reaches Check and ends as an
        // HttpRequestException.
        using var refused = new Server(_ => new HttpResponseMessage(HttpStatusCode.Found));
        await Assert.ThrowsAsync<HttpRequestException>(() => UpdateFeed.Check(CancellationToken.None, new HttpClient(refused)));
    }

    [Fact]
    public async Task DownloadChecksTheHash()
    {
        var installer = RandomNumberGenerator.GetBytes(200_000);
        // The hash is lowercase hex of the real bytes, so only an honest download passes.
        var release = new UpdateRelease(new Version(2, 0, 0), new Uri(UpdateFeed.Root, "x.exe"), Convert.ToHexString(SHA256.HashData(installer)).ToLowerInvariant());
        using var server = new Server(_ => Reply(installer));
        var reports = new List<int?>();
        var path = await UpdateFeed.Download(release, new Sync(reports), CancellationToken.None, new HttpClient(server));
        try
        {
            Assert.Equal(installer, File.ReadAllBytes(path));
            // The last progress report is 100.
            Assert.Equal(100, reports[^1]);
        }
        finally { UpdateFeed.Discard(path); }
        Assert.False(File.Exists(path));

        // Counting matching temporary files before and after a download with a wrong hash shows
        // that the rejected file is deleted.
        var files = Directory.GetFiles(Path.GetTempPath(), "USB-Extraccion-segura-2.0.0-*").Length;
        await Assert.ThrowsAsync<InvalidDataException>(() => UpdateFeed.Download(release with { Sha256 = new string('0', 64) },
            new Sync(reports), CancellationToken.None, new HttpClient(server)));
        Assert.Equal(files, Directory.GetFiles(Path.GetTempPath(), "USB-Extraccion-segura-2.0.0-*").Length);
    }

    sealed class Sync(List<int?> values) : IProgress<int?>
    {
        public void Report(int? value) => values.Add(value);
    }
}
