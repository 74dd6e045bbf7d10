namespace DalraDex.Agent.Options;

/// <summary>
/// Configuration options for the Filer Web Search agent.
/// </summary>
public sealed class FilerWebSearchOptions
{
    /// <summary>
    /// Configuration section name in appsettings.json.
    /// </summary>
    public const string SectionName = "FilerWebSearch";

    /// <summary>
    /// Gets or sets a value indicating whether the Web Search agent is enabled.
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>DuckDuckGo region key (e.g. <c>us-en</c>). Used for the default web search.</summary>
    public string? DuckDuckGoRegion { get; set; }

    /// <summary>Maximum results per provider for aggregated searches.</summary>
    public int MaxResultsPerProvider { get; set; } = 5;

    /// <summary>Tavily API key.</summary>
    public string? TavilyApiKey { get; set; }

    /// <summary>SearchApi API key.</summary>
    public string? SearchApiKey { get; set; }

    /// <summary>Google Custom Search API key.</summary>
    public string? GoogleApiKey { get; set; }

    /// <summary>Google Custom Search Engine ID.</summary>
    public string? GoogleCx { get; set; }

    /// <summary>Mojeek API key.</summary>
    public string? MojeekApiKey { get; set; }
}
