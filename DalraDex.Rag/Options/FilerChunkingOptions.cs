using System.ComponentModel.DataAnnotations;

namespace DalraDex.Rag.Options;

/// <summary>
/// Configuration for document chunking strategy.
/// Controls how documents are split into smaller, semantically coherent segments for embedding and search.
/// </summary>
public sealed class FilerChunkingOptions : IValidatableObject
{
    /// <summary>
    /// The complete set of strategy names this install understands. The options layer validates
    /// against it.
    /// </summary>
    public static readonly IReadOnlySet<string> KnownStrategies = new HashSet<string>(
        ["Auto", "Sentence", "Paragraph", "Token", "Semantic", "Hierarchical"],
        StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Default chunking strategy name. Defaults to "Auto".
    /// </summary>
    public string Strategy { get; set; } = "Auto";

    /// <summary>
    /// Maximum characters per chunk. Defaults to 1024.
    /// </summary>
    [Range(64, 16384)]
    public int MaxChunkSize { get; set; } = 1024;

    /// <summary>
    /// Number of overlapping characters between adjacent chunks. Defaults to 128.
    /// </summary>
    [Range(0, 4096)]
    public int OverlapSize { get; set; } = 128;

    /// <summary>
    /// Per-format chunking strategy overrides.
    /// Maps file extension (e.g. ".csv", ".md") to a strategy name.
    /// Empty by default.
    /// </summary>
    public Dictionary<string, string> FormatStrategies { get; set; } = new();

    /// <summary>
    /// Document language (e.g. ja, en).
    /// Defaults to null, which means it depends on the input.
    /// </summary>
    public string? Language { get; set; }

    /// <summary>
    /// Yields one result per bad value, so every unknown strategy is reported in one pass, not just
    /// the first.
    /// </summary>
    public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
    {
        // Sorted ordinally so the message is stable: "Auto, Hierarchical, Paragraph, Semantic,
        // Sentence, Token".
        var known = string.Join(", ", KnownStrategies.Order(StringComparer.Ordinal));

        // The set ignores case, so "sentence" passes.
        if (!KnownStrategies.Contains(Strategy))
            yield return new ValidationResult(
                $"Unknown chunking strategy '{Strategy}'. Known: {known}.",
                [nameof(Strategy)]);

        // Only the strategy values are checked, not the extension keys. The member name points at
        // the key, as in "FormatStrategies:.csv".
        foreach (var (format, strategy) in FormatStrategies)
            if (!KnownStrategies.Contains(strategy))
                yield return new ValidationResult(
                    $"Unknown chunking strategy '{strategy}' for '{format}'. Known: {known}.",
                    [$"{nameof(FormatStrategies)}:{format}"]);
    }
}
