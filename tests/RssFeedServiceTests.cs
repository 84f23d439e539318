/*
 * Checks RssFeedService end to end against the local server: a feeds.json maps each expansion to
 * named RSS feeds, and DownloadRssItemsByExpansion fetches and parses them into RssItem lists
 * grouped by expansion.
 */
using Microsoft.Extensions.DependencyInjection;
using Dalnerex.Enums;
using Dalnerex.Library;

namespace Dalnerex.Tests;

public class RssFeedServiceTests
{
    [Fact]
    public async Task NewsOfAnExpansionComeFromItsFeedsOrderedByName()
    {
        using var context = new LauncherTestContext();
        // Vanilla has an empty feed list and drops out of the result, which leaves Cata as the
        // single entry.
        context.Serve("news/feeds.json", $$"""
            { "Vanilla": [],
              "Cata": [ { "name": "Zeta", "rss": "{{context.Url("news/zeta.xml")}}" },
                        { "name": "beta", "rss": "{{context.Url("news/beta.xml")}}" } ] }
            """);
        // This item covers the harder parsing: a doubly escaped ampersand in the title, HTML and
        // extra spaces in the description, a "Continue reading" link that replaces <link>, and an
        // image taken from content:encoded.
        context.Serve("news/zeta.xml", """
            <rss version="2.0" xmlns:content="http://purl.org/rss/1.0/modules/content/"><channel><item>
              <title>Patch &amp;amp; notes</title>
              <link>http://news.test/fallback</link>
              <pubDate>Sat, 12 Dec 2026 10:00:00 GMT</pubDate>
              <description><![CDATA[<p>New   <b>realm</b> &amp; more</p> <a href="http://news.test/article">Continue reading</a>]]></description>
              <content:encoded><![CDATA[<img class="wide" src="http://news.test/image.png" /> body]]></content:encoded>
            </item></channel></rss>
            """);
        // A plain item with no pubDate and no image, whose description holds escaped HTML tags.
        context.Serve("news/beta.xml", """
            <rss version="2.0"><channel><item>
              <title>Maintenance</title>
              <link>http://news.test/maintenance</link>
              <description>Servers restart &lt;i&gt;today&lt;/i&gt;</description>
            </item></channel></rss>
            """);
        var rssFeedService = context.Services().GetRequiredService<IRssFeedService>();

        await rssFeedService.DownloadRssItemsByExpansion(context.Url("news/feeds.json"));

        var feeds = Assert.Single(rssFeedService.RssItemsByExpansion).Value;
        // Feeds are ordered by name without regard to case, so beta comes before Zeta, although
        // ordinal order would put Z first.
        Assert.Equal(["beta", "Zeta"], feeds.Select(feed => feed.Single().ProjectName));

        var maintenance = feeds[0].Single();
        Assert.Equal("Servers restart today", maintenance.Description);
        Assert.Equal("http://news.test/maintenance", maintenance.Link);
        Assert.Null(maintenance.ImageUrl);
        // A missing pubDate gives DateTime.MinValue.
        Assert.Equal(DateTime.MinValue, maintenance.PublishDate);

        var patch = feeds[1].Single();
        Assert.Equal("Patch & notes", patch.Title);
        // Tags are stripped and runs of spaces collapse to one; the link text "Continue reading"
        // stays in the description.
        Assert.Equal("New realm & more Continue reading", patch.Description);
        Assert.Equal("http://news.test/article", patch.Link);
        Assert.Equal("http://news.test/image.png", patch.ImageUrl);
        // Both sides are compared in UTC, so the check holds whatever DateTimeKind the parsed date
        // carries.
        Assert.Equal(new DateTime(2026, 12, 12, 10, 0, 0, DateTimeKind.Utc), patch.PublishDate.ToUniversalTime());
    }
}
