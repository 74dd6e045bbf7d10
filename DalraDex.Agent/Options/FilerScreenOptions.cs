namespace DalraDex.Agent.Options;

/// <summary>
/// Configuration options for the Filer Screen agent.
/// </summary>
public sealed class FilerScreenOptions
{
    /// <summary>
    /// Configuration section name in appsettings.json.
    /// </summary>
    public const string SectionName = "FilerScreen";

    /// <summary>
    /// Whether the Screen agent is enabled.
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>Default output directory for captures.</summary>
    public string? DefaultOutputDir { get; set; }
}
