using System.ComponentModel.DataAnnotations;

namespace DalraDex.Rag.Options;

/// <summary>
/// Configuration for the optional offline (local LLM) inference path exposed via
/// /api/generate.
/// </summary>
public sealed class FilerOfflineOptions
{
    /// <summary>
    /// Whether the offline /api/generate path is enabled. Defaults to false (opt-in,
    /// since it loads a heavy generator model).
    /// </summary>
    public bool Enabled { get; set; }

    /// <summary>
    /// LMSupply generator model alias. Defaults to "gguf:qwen3-balanced".
    /// </summary>
    public string Model { get; set; } = "gguf:qwen3-balanced";

    /// <summary>
    /// Maximum context length in tokens. Null defers to the model default.
    /// </summary>
    public int? MaxContextLength { get; set; }

    /// <summary>
    /// Default sampling temperature for offline generation. Range: 0.0 – 2.0.
    /// </summary>
    [Range(0.0f, 2.0f)]
    public float Temperature { get; set; } = 0.3f;

    /// <summary>
    /// Default maximum tokens to generate. Range: 1 – 16384.
    /// </summary>
    [Range(1, 16384)]
    public int MaxTokens { get; set; } = 512;
}
