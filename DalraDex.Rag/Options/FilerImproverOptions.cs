using System.ComponentModel.DataAnnotations;

namespace DalraDex.Rag.Options;

/// <summary>
/// Configuration for the file parsing improver pipeline, which applies LLM-based correction
/// to raw parsed documents at each ingestion stage.
/// </summary>
public sealed class FilerImproverOptions
{
    /// <summary>
    /// Whether the improver pipeline is enabled. Defaults to false to avoid unexpected cost/latency.
    /// </summary>
    public bool Enabled { get; set; }

    /// <summary>
    /// The OpenAI model to use for improvements. Defaults to "gpt-4o-mini".
    /// </summary>
    public string Model { get; set; } = "gpt-4o-mini";

    /// <summary>
    /// OpenAI API endpoint. Defaults to https://api.openai.com/v1.
    /// </summary>
    [Url]
    public string? Endpoint { get; set; } = "https://api.openai.com/v1";

    /// <summary>
    /// API key for the OpenAI endpoint.
    /// </summary>
    public string? ApiKey { get; set; }
}
