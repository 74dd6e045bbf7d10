/*
 * Converts a generator's stream of raw chunks into chat stream events for the chat completions
 * transport. Prompt progress, reasoning signals and text are passed on as each chunk arrives,
 * while tool-call fragments, the finish reason, usage and timings are held until the source ends.
 * Tool-call fragments are merged per index in first-seen order, then emitted together in one event
 * before a single closing finish event.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using DalraDex.Mcp.Sessions;
using DalraDex.Rag.Options;
using DalraDex.Rag.Services;
using LMSupply;
using LMSupply.Generator.Models;
using Microsoft.Extensions.Options;

namespace DalraDex.Mcp.Endpoints;

/// <summary>
/// OpenAI-compatible endpoints for the local LLM.
///
/// <para>
/// <c>/v1/chat/completions</c> is the user chat transport. It streams generated
/// tokens and supports OpenAI-style client tools.
/// </para>
/// </summary>
public static partial class LocalModelsEndpoints
{
    /// <summary>
    /// Translates raw generator chunks into chat stream events. Tool-call deltas are
    /// accumulated per index and emitted once, assembled, after the source ends,
    /// followed by a single finish event.
    /// </summary>
    private static async IAsyncEnumerable<ChatStreamEvent> ReadChatStreamEventsAsync(
        IAsyncEnumerable<ChatStreamChunk> source,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Builders are keyed by delta index, and order keeps the first-seen sequence so assembled
        // calls come out in the order their indexes first appeared.
        var builders = new Dictionary<int, ToolCallBuilder>();
        var order = new List<int>();
        // Later non-empty values overwrite earlier ones, so the last finish reason, usage and
        // timings seen are the ones reported.
        string? finishReason = null;
        ChatTokenUsage? usage = null;
        GenerationTimings? timings = null;

        await foreach (var chunk in source.WithCancellation(cancellationToken).ConfigureAwait(false))
        {
            if (chunk.PromptProgress is { } progress)
            {
                yield return new PromptProgressEvent(progress);
            }

            if (!string.IsNullOrEmpty(chunk.ReasoningDelta))
            {
                // The reasoning text itself is not forwarded; only a shared marker event signals
                // that reasoning occurred in this chunk.
                yield return ReasoningProgressEvent.Instance;
            }

            if (!string.IsNullOrEmpty(chunk.Text))
            {
                yield return new ContentDeltaEvent(chunk.Text);
            }

            var deltas = chunk.ToolCalls;
            if (deltas != null && deltas.Count > 0)
            {
                foreach (var delta in deltas)
                {
                    // A fragment for an unseen index starts a new builder; deltas at index 1 then
                    // index 0 yield calls in the order 1, 0.
                    if (!builders.TryGetValue(delta.Index, out var builder))
                    {
                        builder = new ToolCallBuilder();
                        builders[delta.Index] = builder;
                        order.Add(delta.Index);
                    }
                    // Id and name take the latest non-empty value, while argument text is
                    // concatenated across fragments.
                    if (!string.IsNullOrEmpty(delta.Id))
                    {
                        builder.Id = delta.Id;
                    }
                    if (!string.IsNullOrEmpty(delta.Name))
                    {
                        builder.Name = delta.Name;
                    }
                    if (!string.IsNullOrEmpty(delta.Arguments))
                    {
                        builder.Arguments.Append(delta.Arguments);
                    }
                }
            }

            if (!string.IsNullOrEmpty(chunk.FinishReason))
            {
                finishReason = chunk.FinishReason;
            }
            if (chunk.Usage is { } chunkUsage)
            {
                usage = chunkUsage;
            }
            if (chunk.Timings is { } chunkTimings)
            {
                timings = chunkTimings;
            }
        }

        var toolCalls = new List<AssembledToolCall>();
        foreach (var index in order)
        {
            var builder = builders[index];
            // A call that never received a name is dropped.
            if (string.IsNullOrEmpty(builder.Name))
            {
                continue;
            }
            // A missing id falls back to call_ plus the index, such as call_2, and empty arguments
            // become "{}".
            toolCalls.Add(new AssembledToolCall(
                string.IsNullOrEmpty(builder.Id) ? $"call_{index}" : builder.Id,
                builder.Name,
                builder.Arguments.Length > 0 ? builder.Arguments.ToString() : "{}"));
        }

        if (toolCalls.Count > 0)
        {
            yield return new ToolCallsDeltaEvent(toolCalls);
        }

        // Without a source finish reason, one is inferred: tool_calls if any call was assembled,
        // otherwise stop; the boolean is true only when the reason came from the source.
        yield return string.IsNullOrEmpty(finishReason)
            ? new FinishEvent(toolCalls.Count > 0 ? "tool_calls" : "stop", false, usage, timings)
            : new FinishEvent(finishReason, true, usage, timings);
    }
}
