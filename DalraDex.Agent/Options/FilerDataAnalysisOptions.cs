namespace DalraDex.Agent.Options;

/// <summary>
/// Configuration options for the Filer Data Analysis agent.
/// </summary>
public sealed class FilerDataAnalysisOptions
{
    /// <summary>
    /// Configuration section name in appsettings.json.
    /// </summary>
    public const string SectionName = "FilerDataAnalysis";

    /// <summary>
    /// Whether the Data Analysis agent is enabled.
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Maximum allowed input file size for tabular analysis (50 MB).
    /// </summary>
    public long MaxFileSizeBytes { get; set; } = 50L * 1024 * 1024;
}
