namespace Dalnerex.Settings;

/// <summary>
/// Represents application configuration settings loaded from appsettings.json
/// </summary>
public class AppSettings
{
    /// <summary>
    /// Contains download related URLs and settings
    /// </summary>
    public DownloadSettings DownloadSettings { get; set; } = null!;

    /// <summary>
    /// Contains launcher update related URLs and settings
    /// </summary>
    public LauncherUpdaterSettings LauncherUpdaterSettings { get; set; } = null!;

    /// <summary>
    /// List of realmlist addresses to connect to
    /// </summary>
    public List<string> Realmlists { get; set; } = null!;

    /// <summary>
    /// Social media and community links
    /// </summary>
    public SocialLinksSettings SocialLinksSettings { get; set; } = null!;

    /// <summary>
    /// Like the other sections, null! only silences warnings. If the section is missing from
    /// configuration, this stays null.
    /// </summary>
    public ExpansionSelectionSettings ExpansionSelectionSettings { get; set; } = null!;
}
