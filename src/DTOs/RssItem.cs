namespace Dalnerex.DTOs
{
    /// <summary>
    /// One news entry of a feed, as RssFeedService.ParseFeed builds it.
    /// </summary>
    public record RssItem(
        string ProjectName,
        DateTime PublishDate,
        string Title,
        string Description,
        string? ImageUrl,
        string? Link);
}
