namespace DalraDex.Agent.Options;

/// <summary>
/// Configuration options for the Filer Web Content agent.
/// </summary>
public sealed class FilerWebContentOptions
{
    /// <summary>
    /// Configuration section name in appsettings.json.
    /// </summary>
    public const string SectionName = "FilerWebContent";

    /// <summary>
    /// Default request timeout in seconds.
    /// </summary>
    public const int DefaultTimeoutSeconds = 15;

    /// <summary>
    /// Gets or sets a value indicating whether the Web Content agent is enabled.
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Gets or sets the default request timeout in seconds.
    /// </summary>
    public int TimeoutSeconds { get; set; } = DefaultTimeoutSeconds;

    /// <summary>
    /// Gets or sets the default maximum number of returned text characters.
    /// </summary>
    public int? MaxTextLength { get; set; }

    /// <summary>
    /// Gets or sets the maximum number of pages a crawl is allowed to visit.
    /// </summary>
    public int MaxCrawlPages { get; set; } = 20;

    /// <summary>
    /// Gets or sets the maximum link depth a crawl is allowed to follow.
    /// </summary>
    public int MaxCrawlDepth { get; set; } = 3;

    /// <summary>
    /// Gets or sets a value indicating whether to use dynamic rendering (Playwright).
    /// </summary>
    public bool UseDynamicRendering { get; set; }
}
