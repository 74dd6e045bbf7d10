namespace DalraDex.Agent.Options;

/// <summary>
/// Configuration options for the Filer Office agent.
/// </summary>
public sealed class FilerOfficeOptions
{
    /// <summary>
    /// Configuration section name in appsettings.json.
    /// </summary>
    public const string SectionName = "FilerOffice";

    /// <summary>
    /// Whether the Office agent is enabled.
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Maximum allowed input file size for Office analysis (100 MB).
    /// </summary>
    public long MaxFileSizeBytes { get; set; } = 100L * 1024 * 1024;
}
