/*
 * Builds news lists per expansion from RSS. A JSON index downloaded from feedUrl names the feeds
 * for each Expansion value. Each of those feeds is downloaded and its items are parsed into
 * RssItem records, one list per feed. The per-feed lists are sorted by project name before the
 * finished dictionary replaces RssItemsByExpansion. Download, JSON and XML errors propagate to the
 * caller.
 */
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Dalnerex.DTOs;
using Dalnerex.Enums;
using Dalnerex.Library.Downloader;

namespace Dalnerex.Library
{
    public partial class RssFeedService(IDownloaderService downloaderService) : IRssFeedService {
        private readonly IDownloaderService _downloaderService = downloaderService;

        /// <summary>
        /// Stays null until a DownloadRssItemsByExpansion call completes, then is replaced as a
        /// whole, so readers never see a half-filled dictionary.
        /// </summary>
        public Dictionary<Expansion, List<List<RssItem>>> RssItemsByExpansion { get; private set; } = null!;

        public async Task DownloadRssItemsByExpansion(string feedUrl, IProgress<double>? progress = null) {
            var jsonFeedsByExpansion = await _downloaderService.DownloadFileString(feedUrl);
            progress?.Report(0.1);
            var feedsByExpansion = JsonSerializer.Deserialize<ExpansionRSSFeeds>(jsonFeedsByExpansion);
            if (feedsByExpansion == null) {
                throw new Exception("Deserialized feedsByExpansion is null!");
            }

            progress?.Report(0.2);
            Dictionary<Expansion, List<List<RssItem>>> rssItemsByExpansionDict = [];
            // Expansions whose feed list is null or empty get no key at all, so consumers must
            // handle expansions that are missing.
            foreach (Expansion expansion in Enum.GetValues<Expansion>()) {
                var feeds = feedsByExpansion.GetFeedsByExpansion(expansion);
                if (feeds == null || feeds.Count == 0) {
                    continue;
                }

                rssItemsByExpansionDict.Add(expansion, []);
                var totalFeeds = feeds.Count;
                var processedFeeds = 0;
                foreach (var feed in feeds) {
                    var rssFeedXmlString = await _downloaderService.DownloadFileString(feed.Rss);
                    var projectItems = ParseFeed(feed.Name, rssFeedXmlString);
                    // The key was added just above, so this returns that same list; the [] default
                    // never receives items here.
                    rssItemsByExpansionDict.GetValueOrDefault(expansion, [])
                        .Add(projectItems);
                    processedFeeds++;

                    // processedFeeds restarts for each expansion, so progress climbs from 0.2
                    // toward 0.9 within each expansion in turn. For 4 feeds, after the first: 0.7
                    // * 1 / 4 = 0.175, giving 0.375.
                    var progressPercent = 0.2 + 0.7 * processedFeeds / totalFeeds;
                    progress?.Report(progressPercent);
                }
            }

            // Each inner list holds one feed's items, all carrying that feed's name, so ordering
            // by the first item's ProjectName orders feeds by name, ignoring case. A feed with no
            // items sorts as an empty name, ahead of the rest.
            RssItemsByExpansion = rssItemsByExpansionDict.ToDictionary(
                kvp => kvp.Key,
                kvp => kvp.Value.OrderBy(
                    list => list.FirstOrDefault()?.ProjectName ?? string.Empty,
                    StringComparer.OrdinalIgnoreCase).ToList());

            progress?.Report(1);
        }

        private static List<RssItem> ParseFeed(string projectName, string xml) {
            // Descendants("item") matches only items without an XML namespace, at any depth.
            // Malformed XML throws here and ends the whole download, leaving RssItemsByExpansion
            // unchanged.
            return XDocument.Parse(xml)
                .Descendants("item")
                .Select(x => {
                    var title = x.Element("title")?.Value ?? "(No title)";
                    var contentValue = x.Element("description")?.Value ?? "";
                    // The RSS content module's encoded element, when present, is searched for an
                    // image instead of the description; ProcessDescription still cleans the
                    // description text itself.
                    var encodedContent = x.Element(XName.Get("encoded", "http://purl.org/rss/1.0/modules/content/"))?.Value ?? contentValue;
                    var linkValue = x.Element("link")?.Value;
                    var imageUrl = ExtractImageUrl(encodedContent);

                    var (description, link) = ProcessDescription(contentValue, linkValue);

                    // A missing or unparsable date becomes DateTime.MinValue rather than failing
                    // the item; parsing follows the current culture.
                    var publishDate = DateTime.TryParse(x.Element("pubDate")?.Value, out DateTime date)
                        ? date
                        : DateTime.MinValue;

                    return new RssItem(
                        projectName,
                        publishDate,
                        WebUtility.HtmlDecode(title),
                        description,
                        imageUrl,
                        link);
                })
                .ToList();
        }

        private static string? ExtractImageUrl(string? content) {
            if (string.IsNullOrEmpty(content)) {
                return null;
            }

            var match = ContentImageRegex().Match(content);
            if (match.Success) {
                // Only the first img tag's src is returned, taken from capture group 1.
                return match.Groups[1].Value;
            }

            return null;
        }

        private static (string Description, string? Link) ProcessDescription(string? description, string? fallbackUrl) {
            if (string.IsNullOrEmpty(description)) {
                return ("", fallbackUrl);
            }

            // If it's CDATA, unwrap the inner content first
            var decodedDescription = CdataRegex().Replace(description, "$1");

            // Extract the link from the "continue reading" <a href="">
            string? extractedLink = null;
            // The link is taken before tags are stripped, because stripping removes the href. A
            // match needs an a tag followed by "continue reading" on the same line, in any letter
            // case; otherwise the item's link element is used, which may be null.
            var match = DescriptionArticleLinkRegex().Match(decodedDescription);
            if (match.Success) {
                extractedLink = match.Groups[1].Value;
            } else {
                extractedLink = fallbackUrl;
            }

            // Strip HTML tags
            decodedDescription = HtmlTagsRegex().Replace(decodedDescription, " ");

            // Decode HTML entities after stripping tags
            decodedDescription = WebUtility.HtmlDecode(decodedDescription);

            // Normalize whitespace
            decodedDescription = MultipleWhitespacesRegex().Replace(decodedDescription, " ");

            // Example: "<p>A &amp; B</p>" loses its tags to give " A &amp; B ", decoding gives " A
            // & B ", and collapsing and trimming give "A & B". Decoding after stripping means an
            // encoded &lt;b&gt; stays as literal text instead of being removed as a tag.
            return (decodedDescription.Trim(), extractedLink);
        }

        /// <summary>
        /// Singleline lets the lazy body span newlines, and each CDATA section is unwrapped
        /// separately.
        /// </summary>
        [GeneratedRegex(@"<!\[CDATA\[(.*?)\]\]>", RegexOptions.Singleline)]
        private static partial Regex CdataRegex();

        [GeneratedRegex(@"<a[^>]*href=[""']([^""']+)[""'][^>]*.*?continue reading", RegexOptions.IgnoreCase)]
        private static partial Regex DescriptionArticleLinkRegex();

        [GeneratedRegex(@"<[^>]+>")]
        private static partial Regex HtmlTagsRegex();

        [GeneratedRegex(@"\s+")]
        private static partial Regex MultipleWhitespacesRegex();

        [GeneratedRegex(@"<img[^>]*src=[""']([^""']+)[""'][^>]*>", RegexOptions.IgnoreCase)]
        private static partial Regex ContentImageRegex();
    }
}
