using System.ComponentModel.DataAnnotations;

namespace DalraDex.Rag.Options;

/// <summary>
/// Configuration for the result reranker used to reorder search hits by relevance.
/// </summary>
public sealed class FilerRerankerOptions
{
    /// <summary>
    /// Provider type. Defaults to "local" for LMSupply.
    /// </summary>
    public string Provider { get; set; } = "local";

    /// <summary>
    /// Model alias to load. Defaults to a multilingual fast model.
    /// </summary>
    public string Model { get; set; } = "multilingual-fast";

    /// <summary>
    /// API endpoint for remote reranker providers.
    /// </summary>
    public string? Endpoint { get; set; } = "https://api.openai.com/v1";

    /// <summary>
    /// Optional API key for remote reranker providers. Null for local models.
    /// </summary>
    public string? ApiKey { get; set; }

    /// <summary>
    /// Optional additional HTTP headers to send with requests to the reranker endpoint.
    /// </summary>
    public Dictionary<string, string>? Headers { get; set; }

    /// <summary>
    /// Whether reranking is enabled.
    /// When false, search hits are returned in the order from the vector store.
    /// </summary>
    public bool Enabled { get; set; }
}
