namespace DalraDex.Agent.Options;

/// <summary>
/// Options for the system info agent (env, clock, CPU/RAM/GPU).
/// </summary>
public sealed class FilerSystemInfoOptions
{
    /// <summary>
    /// Binding section. The agent stays enabled unless the section sets Enabled to false.
    /// </summary>
    public const string SectionName = "FilerSystemInfo";

    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Maximum entries listed.
    /// </summary>
    public int MaxListResults { get; set; } = 100;

    /// <summary>
    /// Maximum length of a truncated value (env value, command line) in a listing.
    /// </summary>
    public int MaxValueLength { get; set; } = 2_000;
}
