namespace DalraDex.Agent.Options;

/// <summary>
/// Configuration options for the Filer Process agent.
/// </summary>
public sealed class FilerProcessOptions
{
    /// <summary>
    /// Configuration section name in appsettings.json.
    /// </summary>
    public const string SectionName = "FilerProcess";

    /// <summary>
    /// Whether the Process agent is enabled.
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Maximum number of processes returned by process listing.
    /// </summary>
    public int MaxListResults { get; set; } = 50;
}
