namespace Dalnerex.Settings;

/// <summary>
/// Configuration settings for social media and community links
/// </summary>
public class SocialLinksSettings
{
    /// <summary>URL for home page</summary>
    public string HomeUrl { get; set; } = null!;

    /// <summary>URL for community website</summary>
    public string CommunityUrl { get; set; } = null!;

    /// <summary>URL for support page</summary>
    public string SupportUrl { get; set; } = null!;

    /// <summary>URL for donation page</summary>
    public string DonateUrl { get; set; } = null!;

    /// <summary>URL for Discord server</summary>
    public string DiscordUrl { get; set; } = null!;

    /// <summary>URL for Facebook page</summary>
    public string FacebookUrl { get; set; } = null!;

    /// <summary>URL for Instagram profile</summary>
    public string InstagramUrl { get; set; } = null!;

    /// <summary>URL for Reddit community</summary>
    public string RedditUrl { get; set; } = null!;

    /// <summary>URL for Twitter/X profile</summary>
    public string TwitterUrl { get; set; } = null!;
}
