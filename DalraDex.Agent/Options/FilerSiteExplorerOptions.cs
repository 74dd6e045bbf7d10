namespace DalraDex.Agent.Options;

/// <summary>
/// Configuration options for the Filer Site Explorer agent.
/// </summary>
public sealed class FilerSiteExplorerOptions
{
    /// <summary>
    /// Configuration section name in appsettings.json.
    /// </summary>
    public const string SectionName = "FilerSiteExplorer";

    /// <summary>
    /// Whether the Site Explorer agent is enabled.
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Maximum number of sitemap entries parsed and returned.
    /// </summary>
    public int MaxSitemapEntries { get; set; } = 100;
}
