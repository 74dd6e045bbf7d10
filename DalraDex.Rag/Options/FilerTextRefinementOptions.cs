namespace DalraDex.Rag.Options;

/// <summary>
/// Configuration for text refinement pipeline which cleans up and normalizes parsed document text.
/// </summary>
public sealed class FilerTextRefinementOptions
{
    /// <summary>
    /// Whether text refinement is enabled.
    /// </summary>
    public bool Enabled { get; set; }

    /// <summary>
    /// Preset name. Defaults to "Standard".
    /// </summary>
    public string Preset { get; set; } = "Standard";
}
