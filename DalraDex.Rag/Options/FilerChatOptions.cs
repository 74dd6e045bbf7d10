using System.ComponentModel.DataAnnotations;

namespace DalraDex.Rag.Options;

/// <summary>
/// Configuration for the chat generation path exposed via /api/chat.
/// Supports any OpenAI-compatible API (OpenAI, Ollama, LM Studio, etc.).
/// </summary>
public sealed class FilerChatOptions
{
    /// <summary>
    /// Whether the chat generation path is enabled.
    /// </summary>
    public bool Enabled { get; set; }

    /// <summary>
    /// Provider type: "openai" for OpenAI-compatible APIs, "local" for LMSupply local LLM.
    /// </summary>
    public string Provider { get; set; } = "local";

    /// <summary>
    /// OpenAI-compatible API endpoint. Defaults to OpenAI's API.
    /// </summary>
    public string Endpoint { get; set; } = "https://api.openai.com/v1";

    /// <summary>
    /// API key for OpenAI-compatible providers. Local providers (LMSupply) do not need a key.
    /// </summary>
    public string? ApiKey { get; set; }

    /// <summary>
    /// Model identifier passed to the API. A specific model id is used verbatim;
    /// <c>"auto"</c> is resolved against <see cref="PreferredModelFloor"/>.
    /// </summary>
    public string Model { get; set; } = "auto";

    /// <summary>
    /// The weakest model the user will accept when <see cref="Model"/> is <c>"auto"</c>.
    /// Ignored once a model id is specific — that model is used regardless.
    /// </summary>
    public ChatModelFloor PreferredModelFloor { get; set; } = ChatModelFloor.ToolUseReliable;

    /// <summary>
    /// Resolves the auto model id: the KoreanQuality and ToolUseReliable floors map to
    /// <c>"default"</c>, any other floor keeps <c>"auto"</c>.
    /// </summary>
    public string EffectiveModelId => EffectiveFor(Model, PreferredModelFloor);

    /// <summary>
    /// Only the exact, case-sensitive "auto" is resolved; "Auto" or any other id passes through
    /// verbatim. Examples: ("auto", KoreanQuality) and ("auto", ToolUseReliable) give "default";
    /// "auto" with any other floor stays "auto"; ("gpt-4o", any floor) gives "gpt-4o".
    /// EffectiveModelId recomputes this on every read, so later changes to Model or
    /// PreferredModelFloor take effect.
    /// </summary>
    public static string EffectiveFor(string model, ChatModelFloor floor)
        => model == "auto"
            ? floor switch
            {
                ChatModelFloor.KoreanQuality => "default",
                ChatModelFloor.ToolUseReliable => "default",
                _ => "auto",
            }
            : model;

    /// <summary>
    /// Default system prompt prepended to every conversation.
    /// </summary>
    public string SystemPrompt { get; set; } =
        "You are DalraDex, a helpful file assistant. " +
        "Answer the user's question based on the provided context from their files. " +
        "If the context does not contain the answer, say so instead of guessing. " +
        "If no file context is provided, respond as a general-purpose assistant. " +
        "Be concise and helpful. Respond in the same language as the user's message.";

    /// <summary>
    /// Sampling temperature for chat generation. Range: 0.0 – 2.0.
    /// Higher values produce more creative responses; lower values are more deterministic.
    /// </summary>
    [Range(0.0f, 2.0f)]
    public float Temperature { get; set; } = 0.7f;

    /// <summary>
    /// Maximum number of tokens to generate. Range: 1 – 16384.
    /// </summary>
    [Range(1, 16384)]
    public int MaxTokens { get; set; } = 2048;

    /// <summary>
    /// Additional HTTP headers to send with each request (e.g. for OpenRouter, LiteLLM).
    /// </summary>
    public Dictionary<string, string>? Headers { get; set; }

    /// <summary>
    /// Maximum number of search results to include as context in the prompt.
    /// More results give more context but consume more tokens.
    /// Range: 1 – 50. Defaults to 8.
    /// </summary>
    [Range(1, 50)]
    public int MaxContextResults { get; set; } = 8;

    /// <summary>
    /// Minimum reranker score for a result to be used as context. Cross-encoder rerankers can
    /// produce much lower absolute values than cosine similarity. Range: 0.0 – 1.0. Defaults to 0.003.
    /// </summary>
    [Range(0.0f, 1.0f)]
    public float MinRerankScore { get; set; } = 0.003f;
}
