using System.Text;
using System.Text.Json;
using LMSupply.Generator;
using LMSupply.Generator.Abstractions;
using LMSupply.Generator.Models;
using LMSupply.Lifecycle;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using DalraDex.Rag.Services;
using DalraDex.Mcp.Hosting;

namespace DalraDex.Mcp.Endpoints;

/// <summary>
/// HTTP endpoints for Local AI control from Tauri.
/// </summary>
public static partial class LocalModelsEndpoints
{
    /// <summary>
    /// Builds the describe-DTO for a model: the requested id, the resolved id (<c>auto</c>
    /// resolves against the context budget so the sentinel never leaks as a model id),
    /// whether it is downloaded, and its display name and estimated size.
    /// </summary>
    internal static async Task<LocalModelDescription> DescribeLocalModelAsync(
        string modelId,
        Func<string, Task<bool>> isDownloaded,
        int? maxContextLength)
    {
        // The download status is probed for the resolved id, not for the sentinel.
        var resolved = LocalAutoModelResolver.IsAutoSentinel(modelId)
            ? LocalAutoModelResolver.Resolve(modelId, maxContextLength ?? LocalAutoModelResolver.DefaultBudgetContextLength)
            : modelId;
        var info = LocalModelDownloadGate.Describe(resolved);
        return new LocalModelDescription(modelId, resolved, await isDownloaded(resolved), info.DisplayName, info.EstimatedSizeBytes);
    }

    /// <summary>
    /// Hardware class for the active execution providers; its fields are null when
    /// undeterminable.
    /// </summary>
    private static object? HardwareOf(IReadOnlyCollection<string>? activeProviders)
    {
        var hw = DalraDex.Mcp.Diagnostics.HardwareClass.Of(activeProviders);
        return new { executionProvider = hw.ExecutionProvider, memoryBucket = hw.MemoryBucket, gpuClass = hw.GpuClass };
    }

    private static IResult HandleCurrent(HttpContext ctx)
    {
        var manager = ctx.RequestServices.GetService<LocalModelManager>();
        var instanceId = ctx.RequestServices.GetService<HostInstance>()?.Id;

        // Same response shape as below with every field empty, so clients read one schema either
        // way.
        if (manager is null)
        {
            return Results.Ok(new
            {
                instanceId,
                modelId = (string?)null,
                isWarming = false,
                lastLoadError = (string?)null,
                lastLoadErrorClass = (string?)null,
                lastLoadErrorExceptionType = (string?)null,
                lastLoadErrorFailedCandidates = (int?)null,
                lastLoadErrorAt = (DateTimeOffset?)null,
                isTierDowngrade = false,
                requestedModelId = (string?)null,
                substitution = (object?)null,
                effectiveContextLength = (int?)null,
                configuredMaxContext = (int?)null,
                isGpuActive = (bool?)null,
                downloadProgressPercent = (double?)null,
                pendingDownloadConsent = (object?)null,
                lastDownload = (object?)null,
            });
        }
        return Results.Ok(new
        {
            instanceId,
            modelId = manager.CurrentModelId,
            isWarming = manager.IsWarming,
            lastLoadError = manager.LastLoadError,
            lastLoadErrorClass = manager.LastLoadErrorClass,
            lastLoadErrorExceptionType = manager.LastLoadErrorExceptionType,
            lastLoadErrorFailedCandidates = manager.LastLoadErrorFailedCandidates,
            lastLoadErrorAt = manager.LastLoadErrorAt,
            isTierDowngrade = manager.IsTierDowngrade,
            // `requestedModelId` is the client's ask; `substitution` carries the on-disk
            // artifact alias when resolution substituted a different file of the same model.
            requestedModelId = manager.RequestedModelId,
            substitution = manager.Substitution is { } sub
                ? new { requestedFile = sub.RequestedFile, loadedFile = sub.LoadedFile }
                : null,
            effectiveContextLength = manager.CurrentModel is null
                ? (int?)null
                : manager.ContextLength,
            // Raw user ceiling: null ⇒ unset/auto — the UI falls back to effectiveContextLength.
            configuredMaxContext = manager.ConfiguredMaxContext,
            isGpuActive = manager.IsGpuActive,
            hardware = HardwareOf(manager.CurrentModel?.ActiveProviders),
            downloadProgressPercent = manager.DownloadProgressPercent,
            pendingDownloadConsent = manager.PendingDownloadConsent is { } pending
                ? new
                {
                    alias = pending.Alias,
                    displayName = pending.DisplayName,
                    estimatedSizeBytes = pending.EstimatedSizeBytes,
                }
                : null,
            // Outcome of the last explicit download; null when nothing has finished yet.
            lastDownload = manager.LastDownload is { } dl
                ? new
                {
                    outcome = dl.Outcome,
                    bytes = dl.Bytes,
                    totalBytes = dl.TotalBytes,
                    durationMs = dl.DurationMs,
                    resumed = dl.Resumed,
                    failureClass = dl.FailureClass,
                    at = dl.At,
                }
                : null,
        });
    }

    /// <summary>
    /// Each message needs a string role. A missing role, or content that is not a string or null
    /// (such as an array of parts), throws, and the caller maps that to 400.
    /// </summary>
    internal static List<ChatMessage> ParseOpenAIMessages(JsonElement messagesEl)
    {
        var messages = new List<ChatMessage>();

        foreach (var msgEl in messagesEl.EnumerateArray())
        {
            var role = msgEl.GetProperty("role").GetString();

            // OpenAI tool-call loop wire forms:
            //   · role:"tool" with "tool_call_id" + "content" — tool RESULT message.
            //   · role:"assistant" with "tool_calls" array — the model's tool calls.
            // These route to typed ChatMessage factories (ToolResult / AssistantToolCalls).
            // Plain role/content messages fall through to the generic path.
            if (role == "tool")
            {
                var content = msgEl.TryGetProperty("content", out var c) ? c.GetString() ?? "" : "";
                var toolCallId = msgEl.TryGetProperty("tool_call_id", out var tcId) ? tcId.GetString() ?? "" : "";
                // A missing content or tool_call_id becomes an empty string, never null.
                messages.Add(ChatMessage.ToolResult(toolCallId, content));
                continue;
            }

            // An assistant message with an empty tool_calls array falls through to the plain path
            // and keeps its content.
            if (role == "assistant" && msgEl.TryGetProperty("tool_calls", out var tcEl)
                && tcEl.ValueKind == JsonValueKind.Array && tcEl.GetArrayLength() > 0)
            {
                var callsList = new List<ChatToolCall>();
                foreach (var tc in tcEl.EnumerateArray())
                {
                    var id = tc.TryGetProperty("id", out var idEl) ? idEl.GetString() ?? "" : "";
                    // Entries without a function object are skipped.
                    if (tc.TryGetProperty("function", out var fn))
                    {
                        var name = fn.TryGetProperty("name", out var nameEl) ? nameEl.GetString() ?? "" : "";
                        var args = fn.TryGetProperty("arguments", out var argsEl) ? argsEl.GetString() ?? "" : "";
                        callsList.Add(new ChatToolCall(id, name, args));
                    }
                }

                messages.Add(ChatMessage.AssistantToolCalls(callsList));
                continue;
            }

            var text = msgEl.TryGetProperty("content", out var contentEl) ? contentEl.GetString() ?? "" : "";

            // system and developer both map to Developer. Any other role, including an unknown
            // one, becomes User.
            var roleEnum = role switch
            {
                "system" or "developer" => ChatRole.Developer,
                "assistant" => ChatRole.Assistant,
                _ => ChatRole.User,
            };

            messages.Add(new ChatMessage(roleEnum, text));
        }

        return messages;
    }

    /// Parses OpenAI-style sampling fields into a <see cref="GenerationOptions"/>.
    ///
    /// An explicit positive <c>max_tokens</c> passes through untouched; when it is below
    /// 128, thinking is turned off so the answer fits the budget. When the caller omits it,
    /// the model gets the rest of the window after the prompt
    /// (<c>modelContextLength - inputTokens</c>), clamped to [64, 2048].
    ///
    /// <c>tools</c>/<c>tool_choice</c> parse the OpenAI wire into
    /// <see cref="GenerationOptions.Tools"/> and <see cref="GenerationOptions.ToolChoice"/>
    /// (string ⇒ Auto/Required/None, unknown ⇒ null; object
    /// <c>{type:"function",function:{name:...}}</c> ⇒ <c>ToolChoice.Function(name)</c>).
    /// <c>tool_choice:"none"</c> suppresses the tools array entirely, and
    /// <c>reasoning_effort:"none"</c> turns thinking off.
    ///
    /// Every parse step fails soft: malformed or mismatched fields are skipped.
    internal static GenerationOptions ParseGenerationOptions(
        JsonElement root, int modelContextLength, int inputTokens)
    {
        var options = new GenerationOptions();

        // max_tokens counts only as a positive Int32. Zero, negative, fractional or string values
        // are treated as omitted.
        var hasPositiveMaxTokens =
            root.TryGetProperty("max_tokens", out var maxTokensEl)
            && maxTokensEl.TryGetInt32(out var maxTokensValue)
            && maxTokensValue > 0;
        if (hasPositiveMaxTokens)
        {
            options.MaxTokens = maxTokensEl.GetInt32();
        }

        if (root.TryGetProperty("temperature", out var tempEl) && tempEl.TryGetDouble(out var temp))
        {
            // Sampling values pass as given, with no range checks.
            options.Temperature = (float)temp;
        }

        if (root.TryGetProperty("top_p", out var topPEl) && topPEl.TryGetDouble(out var topP))
        {
            options.TopP = (float)topP;
        }

        if (root.TryGetProperty("frequency_penalty", out var freqPenEl) && freqPenEl.TryGetDouble(out var freqPen))
        {
            options.FrequencyPenalty = (float)freqPen;
        }

        if (root.TryGetProperty("presence_penalty", out var presPenEl) && presPenEl.TryGetDouble(out var presPen))
        {
            options.PresencePenalty = (float)presPen;
        }

        if (root.TryGetProperty("seed", out var seedEl) && seedEl.TryGetInt32(out var seed))
        {
            options.Seed = seed;
        }

        // tool_choice:"none" ⇒ suppress the tools array. Read once; gates tools extraction below.
        var toolChoiceNone = root.TryGetProperty("tool_choice", out var toolChoiceEl)
            && toolChoiceEl.ValueKind == JsonValueKind.String
            && toolChoiceEl.GetString() == "none";

        // tool_choice "none" drops the tools array even when it is well formed.
        if (!toolChoiceNone
            && root.TryGetProperty("tools", out var toolsEl)
            && toolsEl.ValueKind == JsonValueKind.Array
            && toolsEl.GetArrayLength() > 0)
        {
            var tools = new List<ChatToolDefinition>();
            foreach (var toolEl in toolsEl.EnumerateArray())
            {
                if (toolEl.TryGetProperty("function", out var fn))
                {
                    var name = fn.TryGetProperty("name", out var nameEl) ? nameEl.GetString() ?? "" : "";
                    if (string.IsNullOrEmpty(name))
                    {
                        continue; // skip malformed entries fail-soft
                    }

                    var description = fn.TryGetProperty("description", out var descEl) ? descEl.GetString() ?? "" : "";
                    // Cloned so the definition does not depend on the lifetime of the caller's
                    // element.
                    JsonElement? parameters =
                        fn.TryGetProperty("parameters", out var paramEl) ? paramEl.Clone() : null;

                    tools.Add(new ChatToolDefinition(name, description, parameters));
                }
            }

            // If every entry was malformed, Tools stays unset, so callers see no tools at all.
            if (tools.Count > 0)
            {
                options.Tools = tools;
            }
        }

        // tool_choice parse: String ("auto"/"required"/"none") or
        // Object ({type:"function", function:{name:...}}).
        options.ToolChoice = toolChoiceEl.ValueKind switch
        {
            JsonValueKind.String => toolChoiceEl.GetString() switch
            {
                "auto" => ToolChoice.Auto,
                "required" => ToolChoice.Required,
                "none" => ToolChoice.None,
                _ => null, // unknown string ⇒ fail-soft null
            },
            JsonValueKind.Object when toolChoiceEl.TryGetProperty("function", out var fnEl)
                && fnEl.TryGetProperty("name", out var nameProp)
                && nameProp.GetString() is { Length: > 0 } name => ToolChoice.Function(name),
            _ => null,
        };

        // Reasoning tokens are filtered from content and extracted on every request, whatever it
        // asks for.
        options.FilterReasoningTokens = true;
        options.ExtractReasoningTokens = true;

        // Context-window discipline: when the caller omitted max_tokens, give the model
        // the rest of the window (context − prompt), clamped to [64, 2048]. An explicit caller
        // value is never touched. Skipped when we don't know either size.
        if (!hasPositiveMaxTokens && modelContextLength > 0 && inputTokens > 0)
        {
            // Examples: 4096 window and 1000 prompt ⇒ 3096, clamped to 2048. 4096 and 4050 ⇒ 46,
            // raised to 64. A prompt filling or passing the window also gets 64.
            var remaining = modelContextLength - inputTokens;

            options.MaxTokens = Math.Clamp(remaining, 64, 2048);
        }

        // A small explicit budget leaves no room for reasoning before the answer.
        if (hasPositiveMaxTokens && options.MaxTokens < 128)
        {
            // Only an explicit budget counts here, so a derived budget of 64 leaves thinking
            // alone. Example: max_tokens 100 disables thinking; 128 does not.
            options.Thinking = ThinkingMode.Disabled;
        }

        // reasoning_effort:"none" ⇒ suppress thinking mode entirely (same pattern as
        // tool_choice:"none"), so reasoning tokens don't consume the budget before the answer.
        if (root.TryGetProperty("reasoning_effort", out var reasoningEl) && reasoningEl.ValueKind == JsonValueKind.String && reasoningEl.GetString() == "none")
            options.Thinking = ThinkingMode.Disabled;

        return options;
    }

    /// <summary>
    /// Text counted as the completion for usage: the content alone when there are no tool
    /// calls, otherwise the content followed by one "name arguments" line per tool call.
    /// </summary>
    internal static string BuildCompletionTextForUsage(string? content, IReadOnlyList<ChatToolCall>? toolCalls)
    {
        // Empty content with no calls falls through and returns an empty string.
        if ((toolCalls is null || toolCalls.Count == 0) && !string.IsNullOrEmpty(content))
        {
            return content;
        }

        var builder = new StringBuilder();
        if (!string.IsNullOrEmpty(content))
        {
            builder.Append(content);
        }

        if (toolCalls is not null)
        {
            foreach (var call in toolCalls)
            {
                if (builder.Length > 0)
                {
                    builder.Append('\n');
                }

                builder.Append(call.FunctionName).Append(' ').Append(call.Arguments);
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Buffered-path token accounting: the engine-reported usage when available, otherwise
    /// the counted prompt tokens and a count of the completion.
    /// </summary>
    internal static async Task<(int promptTokens, int completionTokens)> UsageForAsync(
        ChatTokenUsage? reported,
        int countedPromptTokens,
        Func<Task<int>> countCompletion)
    {
        // Reported usage wins whole, and countCompletion is then never invoked, so no tokenizer
        // work runs.
        if (reported is { } real)
        {
            return (real.PromptTokens, real.CompletionTokens);
        }

        return (countedPromptTokens, await countCompletion());
    }

    /// <summary>
    /// Prefill anchor: when the count includes reasoning, the earlier of the first generated
    /// and first visible positions (whichever is known); otherwise the first visible position.
    /// </summary>
    internal static long? PrefillAnchor(long? firstGenerated, long? firstVisible, bool countIncludesReasoning)
    {
        if (!countIncludesReasoning)
        {
            return firstVisible;
        }

        if (firstGenerated is { } generated && firstVisible is { } visible)
        {
            // Stopwatch timestamps, so the smaller value is the earlier moment.
            return Math.Min(generated, visible);
        }

        return firstGenerated ?? firstVisible;
    }

    /// <summary>
    /// Per-stage load-time stamp: the server's timings when the engine reports both prefill
    /// duration and decode rate, else the measured wall-clock values. Both figures come from
    /// the same source, so a half-measured rate is impossible.
    /// </summary>
    internal static (long totalMs, double decodeTokPerSec, string source) RateFor(
        GenerationTimings? server, long measuredPrefillMs, double measuredDecodeTokPerSec)
        => server is { PromptDuration: { } serverPrefill, CompletionTokensPerSecond: { } serverTokPerSec }
            ? ((long)serverPrefill.TotalMilliseconds, Math.Round(serverTokPerSec, 1), "server")
            : (measuredPrefillMs, measuredDecodeTokPerSec, "measured");

    /// <summary>
    /// Decode rate over a measured call: the non-prefill remainder
    /// <c>elapsedMs - prefillMs</c> is the generation phase. 0 when either leg degenerates.
    /// </summary>
    internal static double ComputeDecodeTokPerSec(int completionTokens, long elapsedMs, long prefillMs)
    {
        // Example: 2500 ms elapsed and 500 ms prefill ⇒ 2000 ms of decode; 120 tokens ⇒ 60.0
        // tok/s. The result is 0 when no tokens came or prefill covers the whole call.
        var decodeMs = elapsedMs - prefillMs;
        return completionTokens > 0 && decodeMs > 0
            ? Math.Round(completionTokens / (decodeMs / 1000.0), 1)
            : 0;
    }

    /// <summary>
    /// A count failure moves no model state: no telemetry beats a crashed request.
    /// Cancellation and tokenizer faults both yield 0; faults are logged when a logger is given.
    /// </summary>
    private static async Task<int> CountCompletionTokensAsync(
        IGeneratorModel model, string text, CancellationToken ct, ILogger? logger = null)
    {
        // Empty text never reaches the tokenizer.
        if (string.IsNullOrEmpty(text))
        {
            return 0;
        }

        try
        {
            return await model.CountTokensAsync(text, ct);
        }
        catch (OperationCanceledException)
        {
            // The count is telemetry only, so cancellation yields 0 instead of failing the reply.
            return 0;
        }
        catch (Exception ex)
        {
            if (logger is not null)
            {
                LogCompletionTokenCountFailed(logger, ex);
            }
            return 0;
        }
    }

    /// <summary>
    /// Every error written here carries type server_error, whatever the status. Clients tell cases
    /// apart by code.
    /// </summary>
    private static async Task WriteLocalRouteError(
        HttpContext ctx, int statusCode, string code, string message)
    {
        ctx.Response.StatusCode = statusCode;
        await ctx.Response.WriteAsJsonAsync(new
        {
            error = new
            {
                message,
                type = "server_error",
                code,
            },
        });
    }

    /// <summary>
    /// The overflow response for oversized prompts: a JSON 400 whose body comes from
    /// <see cref="DalraDex.Wire.LocalRouteWire.ContextOverflowBody"/> when the stream has not
    /// started, otherwise a final SSE error event followed by an abort.
    /// </summary>
    internal static async Task WriteContextOverflowAsync(
        HttpContext ctx, bool streamStarted, int? requestTokens, int window)
    {
        if (!streamStarted)
        {
            ctx.Response.StatusCode = StatusCodes.Status400BadRequest;
            ctx.Response.ContentType = "application/json; charset=utf-8";
            await ctx.Response.WriteAsync(DalraDex.Wire.LocalRouteWire.ContextOverflowBody(requestTokens, window));
            return;
        }

        await WriteStreamingFailureAndAbort(
            ctx, "context_length_exceeded", DalraDex.Wire.LocalRouteWire.ContextOverflowMessage(requestTokens, window));
    }

    /// <summary>
    /// The in-stream failure contract: one final SSE error event, then an abort so the
    /// response ends as a transport error instead of a clean <c>data: [DONE]</c> end.
    /// The write fails soft: a disconnected client (<see cref="IOException"/>) or a
    /// cancelled write means there is nothing left to deliver.
    /// </summary>
    internal static async Task WriteStreamingFailureAndAbort(HttpContext ctx, string type, string message)
    {
        try
        {
            var errPayload = JsonSerializer.Serialize(new { error = new { message, type } });
            // No cancellation token is passed, so the write is still attempted after the request
            // token has fired.
            await ctx.Response.WriteAsync($"data: {errPayload}\n\n");
            await ctx.Response.Body.FlushAsync();
        }
        catch (IOException)
        {
            // Client already gone; abort below frees the socket regardless.
        }
        catch (OperationCanceledException)
        {
            // Same — cancellation token fired mid-write.
        }
        finally
        {
            // The client sees the abort as a transport error, never a clean [DONE] + EOF.
            ctx.Abort();
        }
    }

    /// <summary>
    /// When no model is loaded although the primary model of the chain is downloaded, asks
    /// for download consent for the first fallback that is not downloaded.
    /// </summary>
    internal static async Task AskForUncachedFallbackAsync(LocalModelManager manager, IReadOnlyList<string> chain)
    {
        // Nothing to do when a model is resident or the chain has no fallback.
        if (manager.CurrentModel is not null || chain.Count < 2)
        {
            return;
        }

        var primary = await manager.Lifecycle.GetStatusAsync(GeneratorKind, chain[0], CancellationToken.None);
        if (primary.State != ModelState.Downloaded)
        {
            return;
        }

        // Only the first fallback that is not downloaded is asked about; later ones are not
        // probed.
        foreach (var fallback in chain.Skip(1))
        {
            var status = await manager.Lifecycle.GetStatusAsync(GeneratorKind, fallback, CancellationToken.None);
            if (status.State != ModelState.Downloaded)
            {
                manager.SetPendingDownloadConsent(LocalModelDownloadGate.Describe(fallback));
                return;
            }
        }
    }

    /// <summary>
    /// Writes one SSE data event; best-effort, a disconnected client is ignored.
    /// </summary>
    private static async Task WriteSSE(HttpContext ctx, object data)
    {
        // Every exception is swallowed, including serialization failures.
        try
        {
            var json = JsonSerializer.Serialize(data);
            await ctx.Response.WriteAsync($"data: {json}\n\n");
            await ctx.Response.Body.FlushAsync();
        }
        catch { /* best-effort — disconnected client */ }
    }

    /// <summary>
    /// The tool-less degradation: a <c>tool_calls</c> finish is reported as <c>stop</c>,
    /// not model-reported; every other finish is left intact.
    /// </summary>
    internal static FinishEvent ToolLessFinish(FinishEvent finish) =>
        finish.FinishReason == "tool_calls"
            ? finish with { FinishReason = "stop", ModelReported = false }
            : finish;

    /// <summary>The buffered drive's result: the collected content, the finish trailer,
    /// the count of dropped tool calls and the reported usage.</summary>
    internal sealed record CollectedCompletion(
        string Content,
        string FinishReason,
        bool ModelReported,
        int DroppedToolCalls,
        ChatTokenUsage? Usage);

    /// <summary>
    /// Drives the event stream to completion for the buffered path: concatenates content,
    /// counts tool calls as dropped and keeps the last finish trailer, degraded through
    /// <see cref="ToolLessFinish"/>.
    /// </summary>
    internal static async Task<CollectedCompletion> CollectTextCompletionAsync(
        IAsyncEnumerable<ChatStreamEvent> events,
        CancellationToken cancellationToken = default)
    {
        var content = new StringBuilder();
        // The default when the stream ends without a trailer: stop, not model-reported, no usage.
        var finish = new FinishEvent("stop", false, null, null);
        var dropped = 0;

        await foreach (var evt in events.WithCancellation(cancellationToken))
        {
            switch (evt)
            {
                case ContentDeltaEvent delta:
                    content.Append(delta.Content);
                    break;
                case ToolCallsDeltaEvent toolCalls:
                    // Tool calls are counted, never added to the content.
                    dropped += toolCalls.ToolCalls.Count;
                    break;
                case FinishEvent trailer:
                    // The last trailer wins.
                    finish = trailer;
                    break;
            }
        }

        var effective = ToolLessFinish(finish);
        // Usage comes from the raw trailer; the degrade changes only the reason and the flag.
        return new CollectedCompletion(content.ToString(), effective.FinishReason, effective.ModelReported, dropped, finish.Usage);
    }
}
