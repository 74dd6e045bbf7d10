namespace DalraDex.Agent.Options;

/// <summary>
/// Configuration options for the Filer Clipboard agent.
/// </summary>
public sealed class FilerClipboardOptions
{
    /// <summary>
    /// Configuration section name in appsettings.json.
    /// </summary>
    public const string SectionName = "FilerClipboard";

    /// <summary>
    /// Whether the Clipboard agent is enabled.
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Maximum character length returned by ReadClipboard.
    /// </summary>
    public int MaxReadLength { get; set; } = 100_000;
}
