using System.ComponentModel.DataAnnotations;

namespace DalraDex.Rag.Options;

/// <summary>
/// Configuration for the embedding model used to generate vector representations of file content.
/// </summary>
public sealed class EmbeddingOptions
{
    /// <summary>
    /// Provider type. Defaults to "local" for LMSupply.
    /// </summary>
    [Required]
    public string Provider { get; set; } = "local";

    /// <summary>
    /// Model identifier to load. Defaults to "default" (the LMSupply curated default).
    /// </summary>
    [Required]
    public string Model { get; set; } = "default";

    /// <summary>
    /// API endpoint for remote embedding providers.
    /// </summary>
    public string? Endpoint { get; set; } = "https://api.openai.com/v1";

    /// <summary>
    /// Optional API key for remote embedding providers. Null for local models.
    /// </summary>
    public string? ApiKey { get; set; }

    /// <summary>
    /// Optional additional HTTP headers to send with requests to the embedding endpoint.
    /// </summary>
    public Dictionary<string, string>? Headers { get; set; }

    /// <summary>
    /// Hardware-acceleration backend for the local embedding model. Only applies when
    /// <see cref="Provider"/> is "local".
    /// </summary>
    public string? LocalExecutionProvider { get; set; }
}
