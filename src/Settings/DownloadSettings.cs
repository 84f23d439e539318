namespace Dalnerex.Settings;

/// <summary>
/// Configuration settings for download operations
/// </summary>
public class DownloadSettings
{
    /// <summary>URL for Cataclysm manifest file</summary>
    public string CataManifest { get; set; } = null!;

    /// <summary>URL for Mists of Pandaria manifest file</summary>
    public string MopManifest { get; set; } = null!;

    /// <summary>CDN URL for Cataclysm downloads</summary>
    public string CDNCata { get; set; } = null!;

    /// <summary>CDN URL for Mists of Pandaria downloads</summary>
    public string CDNMop { get; set; } = null!;

    /// <summary>Address for Cataclysm client</summary>
    public string ClientCataAddress { get; set; } = null!;

    /// <summary>Address for Mists of Pandaria client</summary>
    public string ClientMopAddress { get; set; } = null!;

    /// <summary>Address for Vanilla client</summary>
    public string ClientVanillaAddress { get; set; } = null!;

    /// <summary>List of patch URLs for Mists of Pandaria</summary>
    public List<string> MopPatchUrls { get; set; } = null!;

    /// <summary>Default locale for Cataclysm (e.g., "enGB")</summary>
    public string CataDefaultLocale { get; set; } = null!;

    /// <summary>Default locale for Mists of Pandaria (e.g., "enGB")</summary>
    public string MopDefaultLocale { get; set; } = null!;

    /// <summary>DNS failover settings mapping original DNS to backup</summary>
    public Dictionary<string, string> DNSFailoverSettings { get; set; } = null!;

    /// <summary>
    /// URL of the JSON passed to DownloadRssItemsByExpansion during startup. If it fails to load,
    /// startup continues without news.
    /// </summary>
    public string RSSFeedsByExpansionJsonUrl { get; set; } = null!;
}
