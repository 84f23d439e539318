/*
 * Wraps HTTP downloads behind one failover helper. Each public method builds a request lambda and
 * hands it, with the URL, to ExecuteWithFailover. That helper picks a named client from the
 * factory and runs the lambda once. On an HttpRequestException it runs the lambda again against a
 * substitute host from the configured DNS failover map. Stream-returning methods give the open
 * response body to the caller, and the game-file path follows Location headers itself so that a
 * resume Range header is sent on every hop.
 */
using System.Net.Http.Headers;
using System.Windows.Media.Imaging;
using Microsoft.Extensions.Options;
using Dalnerex.Settings;

namespace Dalnerex.Library.Downloader {
    public class DownloaderService(IHttpClientFactory httpClientFactory, IOptions<DownloadSettings> downloadSettings)
        : IDownloaderService {
        private readonly IHttpClientFactory _httpClientFactory = httpClientFactory;
        /// <summary>
        /// Maps a host name to a replacement host; ExecuteWithFailover looks up the exact Host of
        /// the requested URL here, so keys must be bare host names without scheme or port.
        /// </summary>
        private readonly Dictionary<string, string> _dnsFailoverSettings = downloadSettings.Value.DNSFailoverSettings;

        /// <summary>
        /// Posts patch.xml file content to the specified URL to get the missing file patching list instead of sending the whole patch.xml file like the Old Launcher did.
        /// </summary>
        public async Task<Stream> PostPatchContentStream(string url, byte[] patchContent, CancellationToken cancellationToken) {
            // The default completion option buffers the whole response body before the stream is
            // returned, unlike GetStream.
            return await ExecuteWithFailover(async (client, currentUrl) => {
                using var request = new HttpRequestMessage(HttpMethod.Post, currentUrl) { Content = new ByteArrayContent(patchContent) };
                request.Content.Headers.ContentType = new MediaTypeHeaderValue("text/html");
                var response = await client.SendAsync(request, cancellationToken);
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsStreamAsync(cancellationToken);
            }, url, cancellationToken);
        }

        public async Task<Stream> GetStream(string url, CancellationToken cancellationToken) {
            return await ExecuteWithFailover(async (client, currentUrl) => {
                using var request = new HttpRequestMessage(HttpMethod.Get, currentUrl);
                // ResponseHeadersRead returns as soon as headers arrive, so the body is streamed
                // from the network while the caller reads it rather than held in memory first.
                var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsStreamAsync(cancellationToken);
            }, url, cancellationToken);
        }

        /// <summary>
        /// For large game files. Redirects to the closest server from the CDN depending on the client's geolocation
        /// </summary>
        public async Task<Stream> GetGameFileStream(string cdnBase, string fileName, long downloadOffset, CancellationToken cancellationToken) {
            var urlToFile = cdnBase + fileName;
            // Passing false as the last argument selects the "TwinClient" named client instead of
            // the auto-redirect one, and the loop below handles Location headers itself.
            return await ExecuteWithFailover(async (client, currentUrl) => {
                // The counter is local to each lambda run, so a fallback attempt starts its
                // redirect budget afresh. The check lets values 0 through 7 pass, so at most eight
                // requests go out (the first plus seven redirects) before the ninth pass throws;
                // that plain Exception is not an HttpRequestException and is not retried on a
                // fallback host.
                int redirectCounter = 0;
                do {
                    if (redirectCounter++ >= 8) {
                        throw new Exception("Too many redirects!");
                    }

                    using var request = new HttpRequestMessage(HttpMethod.Get, currentUrl);
                    // A positive offset resumes a partial file: offset 1048576 sends Range:
                    // bytes=1048576- and asks for everything from that byte on; zero requests the
                    // whole file.
                    if (downloadOffset > 0) {
                        request.Headers.Range = new RangeHeaderValue(downloadOffset, null);
                    }

                    var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                    // Any response carrying a Location header is treated as a redirect, whatever
                    // its status code; its value becomes the URL of the next pass, and the old
                    // response is disposed first.
                    if (response.Headers.Location is null) {
                        response.EnsureSuccessStatusCode();
                        return await response.Content.ReadAsStreamAsync(cancellationToken);
                    } else {
                        currentUrl = response.Headers.Location.ToString();
                        response.Dispose();
                    }
                } while (true);
            }, urlToFile, cancellationToken, false);
        }

        public async Task<Stream> GetGameFileStream(string urlToFile, long downloadOffset, CancellationToken cancellationToken) {
            // An empty file name makes cdnBase + fileName equal the full URL, so this overload
            // reuses the redirect-following logic unchanged.
            return await GetGameFileStream(urlToFile, string.Empty, downloadOffset, cancellationToken);
        }

        public async Task<BitmapImage> DownloadImage(string url) {
            return await ExecuteWithFailover(async (client, u) => {
                var response = await client.GetAsync(u);
                response.EnsureSuccessStatusCode();

                var stream = await response.Content.ReadAsStreamAsync();
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad decodes the whole stream during EndInit, so the bitmap no longer needs
                // the stream afterwards; Freeze then makes the image read-only and usable from
                // threads other than the one that created it.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = stream;
                bitmap.EndInit();
                bitmap.Freeze();
                return bitmap;
            }, url, CancellationToken.None);
        }

        public async Task<string> DownloadFileString(string url) {
            return await ExecuteWithFailover(async (client, currentUrl) => {
                return await client.GetStringAsync(currentUrl);
            }, url, CancellationToken.None);
        }

        public async Task<long> GetFileSize(string url, CancellationToken cancellationToken) {
            return await ExecuteWithFailover(async (client, currentUrl) => {
                using var request = new HttpRequestMessage(HttpMethod.Head, currentUrl);
                var response = await client.SendAsync(request, cancellationToken);
                response.EnsureSuccessStatusCode();
                // HEAD returns headers only; without Content-Length there is no size to report, so
                // a missing header is treated as an error rather than as zero.
                if (!response.Content.Headers.ContentLength.HasValue) {
                    throw new Exception("Content-Length header is not available. url: " + currentUrl);
                }

                return response.Content.Headers.ContentLength.Value;
            }, url, cancellationToken);
        }

        private HttpClient GetTwinClient(bool allowAutoRedirect = true) {
            if (allowAutoRedirect) {
                return _httpClientFactory.CreateClient("TwinClientAutoRedirect");
            }

            return _httpClientFactory.CreateClient("TwinClient");
        }

        /// <summary>
        /// Executes a download action with DNS failover support.
        /// If the primary request fails with an HttpRequestException and the URL's host
        /// exists in the failover list, retries with the fallback URL over the same scheme.
        /// </summary>
        private async Task<T> ExecuteWithFailover<T>(
            Func<HttpClient, string, Task<T>> action,
            string url,
            CancellationToken cancellationToken,
            bool allowAutoRedirect = true) {
            // The client is chosen once and reused for the fallback attempt.
            var client = GetTwinClient(allowAutoRedirect);
            // The host is read before the try block, so a URL that new Uri cannot parse throws
            // UriFormatException without any fallback.
            var baseUrl = new Uri(url).Host;
            try {
                return await action(client, url);
            } catch (HttpRequestException) {
                if (_dnsFailoverSettings.TryGetValue(baseUrl, out var fallbackDns)) {
                    var fallbackUrl = url.Replace(baseUrl, fallbackDns);
                    return await action(client, fallbackUrl);
                }
                throw;
            }
        }
    }
}
