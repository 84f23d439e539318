using Microsoft.Extensions.DependencyInjection;
using Dalnerex.Library.Downloader;

namespace Dalnerex.Tests;

public class DownloaderServiceTests
{
    [Fact]
    public async Task ARefusedHostIsRetriedOnItsFailoverHostAndOtherwiseFails()
    {
        using var context = new LauncherTestContext();
        context.Serve("launcher/version.txt", "2.0.0.0");
        var downloader = context.Services(new() { ["AppSettings:DownloadSettings:DNSFailoverSettings:127.0.0.2"] = "127.0.0.1" })
            .GetRequiredService<IDownloaderService>();

        // The stand-in listens on 127.0.0.1 alone, so the same port on 127.0.0.2 and 127.0.0.3 refuses.
        var refusedWithFailover = context.Url("launcher/version.txt").Replace("127.0.0.1", "127.0.0.2");
        var refusedWithout = context.Url("launcher/version.txt").Replace("127.0.0.1", "127.0.0.3");

        Assert.Equal("2.0.0.0", await downloader.DownloadFileString(refusedWithFailover));
        await Assert.ThrowsAsync<HttpRequestException>(() => downloader.DownloadFileString(refusedWithout));

        // An https address stays https on its failover host: the stand-in speaks plain http, so
        // the retry fails its TLS handshake there instead of fetching the file unencrypted.
        var refusedSecure = refusedWithFailover.Replace("http://", "https://");
        var error = await Assert.ThrowsAsync<HttpRequestException>(() => downloader.DownloadFileString(refusedSecure));
        Assert.Equal(HttpRequestError.SecureConnectionError, error.HttpRequestError);
    }
}
