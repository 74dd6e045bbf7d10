using LMSupply.Download;
using LMSupply.Generator.Models;
using Microsoft.Extensions.Logging;

namespace DalraDex.Mcp.Endpoints;

/// <summary>Minimal-API surface exposing the harness's local ONNX generator (LMSupply)
/// as OpenAI-wire-compatible endpoints.</summary>
public static partial class LocalModelsEndpoints
{
    /// <summary>Default LMSupply on-disk cache root
    /// (<c>CacheManager.GetDefaultCacheDirectory()</c>).</summary>
    private static readonly string DefaultCacheDir = CacheManager.GetDefaultCacheDirectory();

    /// <summary>Advertised on-device generators (ONNX), each with its quality tag and
    /// display name.</summary>
    private static readonly (string Id, string QualityTag, string DisplayName)[] WellKnownGenerators =
    [
        ("phi-4-mini", "fast", "Phi-4 Mini — Fast"),
        ("microsoft/Phi-3.5-mini-instruct-onnx", "medium", "Phi-3.5 Mini — Standard"),
        ("microsoft/phi-4-onnx", "quality", "Phi-4 14B — Quality"),
    ];

    /// <summary>Idle threshold past which a chat stream that produced no output is
    /// reported as stalled.</summary>
    internal static readonly TimeSpan StallThreshold = TimeSpan.FromSeconds(90);

    /// <summary>The delete outcome: success, or a human-actionable failure message.</summary>
    internal sealed record DeleteModelResult(bool Success, string? Error = null);

    internal sealed record LocalModelDescription(
        string ModelId,
        string ResolvedModelId,
        bool Cached,
        string DisplayName,
        long? EstimatedSizeBytes);

    internal abstract record ChatStreamEvent;

    internal sealed record ContentDeltaEvent(string Content) : ChatStreamEvent;

    internal sealed record ReasoningProgressEvent : ChatStreamEvent
    {
        internal static readonly ReasoningProgressEvent Instance = new();

        private ReasoningProgressEvent()
        {
        }
    }

    internal sealed record PromptProgressEvent(PromptProgress Progress) : ChatStreamEvent;

    internal sealed record ToolCallsDeltaEvent(IReadOnlyList<AssembledToolCall> ToolCalls) : ChatStreamEvent;

    internal sealed partial record FinishEvent(
        string FinishReason,
        bool ModelReported,
        ChatTokenUsage? Usage = null,
        GenerationTimings? Timings = null) : ChatStreamEvent;

    [LoggerMessage(LogLevel.Error,
        "Counting the prompt's tokens failed on {ModelId} — answered as a failed generation; the model stays loaded (a server that exited is replaced on its next call).")]
    private static partial void LogTokenCountFailed(ILogger logger, string modelId, Exception ex);

    [LoggerMessage(LogLevel.Information,
        "No local model resident — lazy auto-loading {ModelId} for first chat message (ISSUE-183).")]
    private static partial void LogLazyAutoLoad(ILogger logger, string modelId);

    [LoggerMessage(LogLevel.Information,
        "Chat request held {HeldMs} ms until the local model finished loading ({ModelId}) — served instead of the still-loading stand-in (HD-147).")]
    private static partial void LogWarmGateHeld(ILogger logger, long heldMs, string modelId);

    [LoggerMessage(LogLevel.Warning,
        "Completion token count failed — usage.completion_tokens reported as 0 (ISSUE-193).")]
    private static partial void LogCompletionTokenCountFailed(ILogger logger, Exception ex);

    [LoggerMessage(LogLevel.Debug,
        "Rejected invalid request body on {Endpoint} (ISSUE-193).")]
    private static partial void LogInvalidRequestBody(ILogger logger, string endpoint, Exception ex);

    [LoggerMessage(LogLevel.Error,
        "Streaming generation failed for {Model} (promptTokens={PromptTokens}, messagesCount={MessagesCount}, totalMessageChars={TotalMessageChars}, messageRoles=[{MessageRoles}]) — the client gets an error, not an answer (LocalRouteWire).")]
    private static partial void LogStreamingGenerationFailed(ILogger logger, string model, int promptTokens,
        int messagesCount, int totalMessageChars, string messageRoles, Exception ex);

    [LoggerMessage(LogLevel.Warning,
        "{Model} produced {Count} tool call(s) for a request that offered no tools — left out of the response.")]
    private static partial void LogToolCallsWithoutTools(ILogger logger, string model, int count);

    [LoggerMessage(LogLevel.Warning,
        "No output from {Model} for {IdleMs} ms ({Chars} char(s) streamed so far, promptTokens={PromptTokens}, isGpuActive={IsGpuActive}) — the local model server may have stopped processing this request; still waiting for the caller's own timeout.")]
    private static partial void LogGenerationStalled(ILogger logger, string model, long idleMs, int chars,
        int promptTokens, bool? isGpuActive);

    [LoggerMessage(LogLevel.Debug,
        "Local model cache size unavailable for {Scope} (ISSUE-193).")]
    private static partial void LogCacheSizeUnavailable(ILogger logger, string scope, Exception ex);
}
