using System.ComponentModel.DataAnnotations;

namespace DalraDex.Rag.Options;

/// <summary>
/// Configuration for the optional image-captioning preprocessing stage, used to
/// generate a textual caption for standalone image files before embedding.
/// </summary>
public sealed class FilerCaptionerOptions
{
    /// <summary>
    /// Whether the captioner preprocessing stage is enabled. Defaults to false.
    /// </summary>
    public bool Enabled { get; set; }

    /// <summary>
    /// Captioner model alias. Defaults to "default" (LMSupply.Captioner's backend default).
    /// </summary>
    public string Model { get; set; } = "default";

    /// <summary>
    /// Maximum caption length in tokens. Defaults to 50.
    /// </summary>
    [Range(10, 500)]
    public int MaxLength { get; set; } = 50;
}
