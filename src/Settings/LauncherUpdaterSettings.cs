namespace Dalnerex.Settings;

/// <summary>
/// Configuration settings for launcher update operations
/// </summary>
public class LauncherUpdaterSettings
{
    /// <summary>Base URL for launcher downloads</summary>
    public string LauncherDownloadUrl { get; set; } = null!;

    /// <summary>URL for version check file</summary>
    public string LauncherVersionUrl { get; set; } = null!;
}
