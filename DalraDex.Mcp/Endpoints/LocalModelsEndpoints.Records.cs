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

    /// <summary>
    /// The describe and cached-check endpoints return this per requested id. ResolvedModelId can
    /// differ from the id the caller sent.
    /// </summary>
    internal sealed record LocalModelDescription(
        string ModelId,
        string ResolvedModelId,
        bool Cached,
        string DisplayName,
        long? EstimatedSizeBytes);

    /// <summary>
    /// Base of the chat stream event types. Consumers switch on the concrete record type.
    /// </summary>
    internal abstract record ChatStreamEvent;

    internal sealed record ContentDeltaEvent(string Content) : ChatStreamEvent;

    internal sealed record ReasoningProgressEvent : ChatStreamEvent
    {
        /// <summary>
        /// The constructor is private, so this is the only instance. The event carries no data and
        /// marks only that reasoning is under way.
        /// </summary>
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
}
