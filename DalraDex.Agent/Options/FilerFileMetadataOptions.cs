namespace DalraDex.Agent.Options;

/// <summary>
/// Configuration options for the Filer File Metadata agent.
/// </summary>
public sealed class FilerFileMetadataOptions
{
    /// <summary>
    /// Configuration section name in appsettings.json.
    /// </summary>
    public const string SectionName = "FilerFileMetadata";

    /// <summary>
    /// Whether the File Metadata agent is enabled.
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Maximum file size allowed when calculating a hash.
    /// </summary>
    public long MaxHashFileSizeBytes { get; set; } = 1024L * 1024 * 1024;

    /// <summary>
    /// Maximum number of direct children scanned by directory detail.
    /// </summary>
    public int MaxDirectoryScanEntries { get; set; } = 10000;
}
