using System.ComponentModel.DataAnnotations;

namespace DalraDex.Rag.Options;

/// <summary>
/// Configuration for PII (Personally Identifiable Information) detection and masking
/// during file preprocessing.
/// </summary>
public sealed class FilerPiiOptions
{
    /// <summary>
    /// Whether PII detection is enabled. Defaults to false (opt-in).
    /// When disabled, file search continues without masking.
    /// </summary>
    public bool Enabled { get; set; }

    /// <summary>
    /// Languages whose name rules are used alongside the language-agnostic structured rules.
    /// </summary>
    public List<string>? Languages { get; set; }

    /// <summary>
    /// Masking strategy applied to detected entities. One of: FullMask, PartialMask,
    /// TypeReplacement, Hash, Pseudonymization, Redaction.
    /// </summary>
    public string? Strategy { get; set; }

    /// <summary>
    /// Minimum confidence threshold for reporting PII entities (0.0 – 1.0).
    /// </summary>
    [Range(0.0f, 1.0f)]
    public float MinConfidence { get; set; }
}
