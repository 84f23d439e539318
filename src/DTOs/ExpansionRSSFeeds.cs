/*
 * JSON-mapped shapes: a file entry pairing a file name with an MD5 string, and three lists of
 * named RSS feed links, one per expansion. A lookup returns the list for a given expansion. The
 * required properties must be supplied both by object initializers and by System.Text.Json when it
 * deserializes.
 */
using System.Text.Json.Serialization;
using Dalnerex.Enums;

namespace Dalnerex.DTOs
{
    public class FileListEntry
    {
        [JsonPropertyName("fileName")]
        public required string FileName { get; set; }

        [JsonPropertyName("md5")]
        public required string Md5 { get; set; }
    }

    public class ExpansionRSSFeeds
    {
        /// <summary>
        /// Each list starts empty, so a document that omits one of these keys still yields an empty
        /// list rather than null.
        /// </summary>
        [JsonPropertyName("Vanilla")]
        public List<RSSFeed> Vanilla { get; set; } = new();
        [JsonPropertyName("Cata")]
        public List<RSSFeed> Cata { get; set; } = new();
        [JsonPropertyName("Mop")]
        public List<RSSFeed> Mop { get; set; } = new();

        public List<RSSFeed> GetFeedsByExpansion(Expansion expansion) 
        {
            // Returns the stored list itself rather than a copy, so anything added to the result
            // changes this object. Any expansion other than the three mapped here throws
            // NotImplementedException.
            List<RSSFeed> feeds = expansion switch
            {
                Expansion.Vanilla => Vanilla,
                Expansion.Cata => Cata,
                Expansion.Mop => Mop,
                _ => throw new NotImplementedException($"{nameof(Expansion)} {expansion} not implemented."),
            };

            return feeds;
        }
    }

    public class RSSFeed
    {
        [JsonPropertyName("name")]
        public required string Name { get; set; }

        [JsonPropertyName("rss")]
        public required string Rss { get; set; }
    }
}
