/*
 * Answers an OpenAI-style chat completions request with a locally hosted model. The handler parses
 * the JSON body and makes sure a model is resident, by waiting on a warm-up, lazily loading a
 * cached entry from the configured load chain, or reporting why no model can be used. It then
 * parses the messages and, when a LocalInferenceGate is registered, holds a lease from it for the
 * rest of the request. The prompt is token-counted and checked against the context length before
 * generation. Output is either server-sent-event chunks or one JSON completion, and both paths log
 * usage and timing.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using DalraDex.Mcp.Hosting;
using DalraDex.Mcp.Sessions;
using DalraDex.Rag;
using DalraDex.Rag.Options;
using DalraDex.Rag.Services;
using LMSupply.Exceptions;
using LMSupply.Generator.Abstractions;
using LMSupply.Generator.Models;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace DalraDex.Mcp.Endpoints;

public static partial class LocalModelsEndpoints
{
    private static async Task HandleChatCompletions(HttpContext ctx)
    {
        // GetService returns null when no LocalModelManager is registered. That null is treated as
        // local mode being off, but only after the body has been parsed, so a malformed body still
        // gets a 400 in that case.
        var manager = ctx.RequestServices.GetService<LocalModelManager>();

        JsonElement body;
        try
        {
            // The document is disposed when this block ends, so the root is cloned. Without the
            // clone, `body` would point into memory the document has already released.
            using var doc = await JsonDocument.ParseAsync(ctx.Request.Body, default, ctx.RequestAborted);
            body = doc.RootElement.Clone();
        }
        catch (OperationCanceledException)
        {
            // If the client disconnects while the body is being read, the handler returns without
            // writing any response.
            return;
        }
        catch (Exception ex)
        {
            var logger = GetLogger(ctx);
            if (logger != null)
            {
                LogInvalidRequestBody(logger, "POST /v1/chat/completions (body)", ex);
            }
            ctx.Response.StatusCode = 400;
            await ctx.Response.WriteAsJsonAsync(new { error = new { message = "Invalid JSON body", type = "invalid_request" } });
            return;
        }

        // Only the JSON literal true selects streaming. A missing property, false, or the string
        // "true" all take the non-streaming path.
        var stream = body.TryGetProperty("stream", out var streamProp) && streamProp.ValueKind == JsonValueKind.True;
        // Falls back to "local" when the property is absent or JSON null. The value is only used
        // as the served model name when the manager reports no CurrentModelId.
        var requestedModel = body.TryGetProperty("model", out var modelProp) ? modelProp.GetString() ?? "local" : "local";

        if (manager is null)
        {
            await WriteLocalRouteError(ctx, 409, "local_model_disabled",
                "Local model mode is not enabled. Turn on the local AI in Settings, or connect a cloud AI provider.");
            return;
        }

        if (manager.CurrentModel is null)
        {
            // A warm-up that is already underway is waited on rather than raced. The lambdas
            // re-read manager state on every check, so the gate sees live values instead of a
            // snapshot taken here.
            if (manager.IsWarming)
            {
                var waitStarted = Environment.TickCount64;
                var loaded = await LocalModelWarmGate.WaitForLoadAsync(
                    () => manager.IsWarming,
                    () => LocalModelWarmGate.IsRealDownload(manager.State, manager.DownloadProgressPercent),
                    () => manager.CurrentModel is not null,
                    LocalModelWarmGate.DefaultMaxWait,
                    LocalModelWarmGate.DefaultPollInterval,
                    ctx.RequestAborted,
                    null,
                    null);
                // A successful wait is logged with the milliseconds held, measured with
                // TickCount64 so wall-clock changes do not skew it.
                if (loaded)
                {
                    var logger = GetLogger(ctx);
                    if (logger != null)
                    {
                        LogWarmGateHeld(logger, Environment.TickCount64 - waitStarted, manager.CurrentModelId ?? "?");
                    }
                }
                else
                {
                    // Describe may return null, and then the generic loading text is sent with the
                    // 503.
                    var message = LocalModelWarmupMessage.Describe(manager.State, manager.IsWarming, manager.DownloadProgressPercent)
                        ?? "The local model is still loading — please wait a moment and try again.";
                    await WriteLocalRouteError(ctx, 503, "local_model_loading", message);
                    return;
                }
            }

            // A lazy load is tried only when no model is resident and either no load has failed
            // before or ShouldRetryAfterFailure allows a retry after the last failure's cooldown.
            // This also covers a manager that was never warming.
            if (manager.CurrentModel is null
                && (manager.LastLoadError is null
                    || LocalModelManager.ShouldRetryAfterFailure(manager.LastLoadErrorAt, DateTimeOffset.UtcNow, LocalModelManager.FailedRetryCooldown)))
            {
                var ragOptions = ctx.RequestServices.GetService<IOptions<FilerRagOptions>>();
                var maxContextLength = ragOptions?.Value.Offline.MaxContextLength;
                // The chat model comes from the configured provider and model id, or the automatic
                // choice. The load chain is built with the configured context length, or
                // DefaultBudgetContextLength when none is set. The raw, possibly null, length is
                // what goes to the loader below.
                var chatModel = LocalAutoModelResolver.LocalChatModelOrAuto(ragOptions?.Value.Chat.Provider, ragOptions?.Value.Chat.EffectiveModelId);
                var loadChain = LocalAutoModelResolver.BuildLoadChain(chatModel, maxContextLength ?? LocalAutoModelResolver.DefaultBudgetContextLength, true);
                var logger = GetLogger(ctx);
                // Only chain entries that the probe reports as already cached can be loaded here,
                // so this path never triggers a download by itself.
                var cached = await LocalModelDownloadGate.FilterToCachedAsync(loadChain, LocalModelDownloadGate.OfflineProbe(manager.Lifecycle, logger));
                if (cached.Count == 0)
                {
                    // With nothing cached, a consent request describing the chain's first entry is
                    // recorded instead of loading. The check below turns it into a 409 that tells
                    // the user a download is needed.
                    manager.SetPendingDownloadConsent(LocalModelDownloadGate.Describe(loadChain[0]));
                }
                else
                {
                    if (logger != null)
                    {
                        LogLazyAutoLoad(logger, cached[0]);
                    }
                    try
                    {
                        // When the options are not registered, the floor defaults to Balanced and
                        // a null context length is passed through to the loader.
                        var floor = ragOptions?.Value.Chat.PreferredModelFloor ?? ChatModelFloor.Balanced;
                        await manager.LoadIfNoneResidentAsync(cached, maxContextLength, null, FilerChatOptions.EffectiveFor(chatModel, floor), ctx.RequestAborted);
                    }
                    catch (OperationCanceledException)
                    {
                        // If the request is cancelled during the load, the handler returns with no
                        // response.
                        return;
                    }
                }
            }

            if (manager.CurrentModel is null)
            {
                // A pending consent takes precedence over any recorded load error.
                var pending = manager.PendingDownloadConsent;
                if (pending is not null)
                {
                    // The size is shown in decimal gigabytes with one decimal. For example,
                    // 4700000000 bytes gives " (~4.7 GB)". An unknown size adds nothing.
                    var sizeHint = pending.EstimatedSizeBytes is long sizeBytes ? $" (~{sizeBytes / 1e9:F1} GB)" : string.Empty;
                    var displayName = pending.DisplayName ?? pending.Alias;
                    await WriteLocalRouteError(ctx, 409, "local_model_download_consent", LocalRouteMessages.DownloadConsentNeeded(displayName, sizeHint));
                    return;
                }

                // Maps LastLoadError to a code. Null means nothing was loaded. An exact match of
                // the no-fitting-model text gets its own code with that same text. Any other error
                // gets a generic message, so the raw error text never reaches the client.
                var (code, text) = manager.LastLoadError switch
                {
                    null => ("local_model_not_loaded", "No local model is loaded yet. Pick a model from the dropdown to start chatting."),
                    "No local model fits this hardware's available memory right now. Connect a cloud AI provider in Settings, or free up GPU memory and try again."
                        => ("local_model_no_usable", "No local model fits this hardware's available memory right now. Connect a cloud AI provider in Settings, or free up GPU memory and try again."),
                    _ => ("local_model_start_failed", "Couldn't start a local model. Open Settings to download or pick a different model."),
                };
                await WriteLocalRouteError(ctx, 409, code, text);
                return;
            }
        }

        // The id of the model actually loaded is reported in preference to whatever name the
        // client sent.
        var servedModel = manager.CurrentModelId ?? requestedModel;

        IReadOnlyList<ChatMessage> messages;
        try
        {
            // GetProperty throws when "messages" is absent, so a missing array gets the same 400
            // as a malformed one.
            messages = ParseOpenAIMessages(body.GetProperty("messages"));
        }
        catch (Exception ex)
        {
            var logger = GetLogger(ctx);
            if (logger != null)
            {
                LogInvalidRequestBody(logger, "POST /v1/chat/completions (messages)", ex);
            }
            ctx.Response.StatusCode = 400;
            await ctx.Response.WriteAsJsonAsync(new { error = new { message = "Invalid messages array", type = "invalid_request" } });
            return;
        }

        // Only calls that carry an agent session id record the body with LocalPrefixPrimer, keyed
        // on the served model and the home path.
        if (CallerScope.AgentSessionId(ctx) != null)
        {
            LocalPrefixPrimer.Record(body, servedModel, FilerPaths.Home, GetLogger(ctx));
        }

        // The gate is optional. Without one, `lease` stays null and generation proceeds without
        // queuing.
        var gate = ctx.RequestServices.GetService<LocalInferenceGate>();
        IDisposable? lease = null;
        if (gate != null)
        {
            try
            {
                var waiter = CallerScope.AgentSessionId(ctx);
                var sessions = waiter == null ? null : ctx.RequestServices.GetService<AgentProcessManager>();
                // A caller that has to queue behind another inference tells its session so.
                var onWaiting = sessions == null ? null : new Action<bool>(waiting => sessions.Get(waiter!)?.Publish(new LocalModelWaitEvent(waiting)));
                // IsCompleted is checked before awaiting, so a lease granted at once sends no
                // waiting events. Otherwise the session hears true now and false in the finally,
                // even when the wait ends in cancellation.
                var acquiring = gate.AcquireAsync(ctx.RequestAborted);
                var queued = !acquiring.IsCompleted;
                if (queued) onWaiting?.Invoke(true);
                try { lease = await acquiring; }
                finally { if (queued) onWaiting?.Invoke(false); }
            }
            catch (OperationCanceledException)
            {
                // If the request is cancelled while queued, the handler returns before the try, so
                // there is no lease to release.
                return;
            }
        }

        try
        {
            // ContextLength is read once. These first options are built with zero input tokens
            // purely for counting and are rebuilt at the next step with the measured count.
            var contextLength = manager.ContextLength;
            var countOptions = ParseGenerationOptions(body, contextLength, 0);

            int inputTokens;
            try
            {
                // When the context length is not positive, counting is skipped. inputTokens then
                // stays 0 and the overflow check below is skipped too.
                inputTokens = contextLength > 0
                    ? await manager.CurrentModel.CountTokensAsync(messages, countOptions, ctx.RequestAborted)
                    : 0;
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception ex)
            {
                var logger = GetLogger(ctx);
                if (logger != null)
                {
                    LogTokenCountFailed(logger, ex, servedModel);
                }
                // A failure while counting tokens is reported as a generation failure with a 503,
                // not as a bad request.
                await WriteLocalRouteError(ctx, 503, "local_model_generation_failed",
                    "The local model stopped responding. Try again — it restarts on the next request.");
                return;
            }

            // The options are rebuilt with the real prompt size, which ParseGenerationOptions
            // receives as its third argument.
            var generationOptions = ParseGenerationOptions(body, contextLength, inputTokens);
            // For example, a 4096-token context and a 5000-token prompt produce an overflow error
            // before any generation starts. It is written as a plain response because no stream
            // has begun.
            if (contextLength > 0 && inputTokens > contextLength)
            {
                await WriteContextOverflowAsync(ctx, false, inputTokens, contextLength);
                return;
            }

            // The "N" format gives 32 hex digits with no hyphens. The same id and `created`
            // seconds value are stamped on every chunk of this response.
            var id = $"chatcmpl-{Guid.NewGuid():N}";
            var created = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // True only when the parsed options carry at least one tool. It decides whether tool
            // calls the model emits are forwarded or dropped.
            var hasTools = generationOptions.Tools is { Count: > 0 };
            // The model is captured in a local, so the streaming call and the later
            // completion-token counting both use this instance rather than re-reading
            // CurrentModel.
            IGeneratorModel generator = manager.CurrentModel;

            if (stream)
            {
                var streamStarted = false;
                var finishReason = "stop";
                var generatedChars = 0;
                var toolCallCount = 0;
                var modelReported = false;
                FinishEvent? finish = null;
                var started = Stopwatch.GetTimestamp();
                var activity = ctx.RequestServices.GetService<LocalRouteActivity>();

                // Only the first call sets the SSE headers and flushes, which commits the status.
                // Errors that happen before this can still be written as ordinary JSON with a
                // status code, which is what the catch blocks check `streamStarted` for.
                async Task BeginStreamAsync()
                {
                    if (streamStarted)
                    {
                        return;
                    }
                    streamStarted = true;
                    ctx.Response.ContentType = "text/event-stream";
                    ctx.Response.Headers.CacheControl = "no-cache";
                    await ctx.Response.Body.FlushAsync(ctx.RequestAborted);
                }

                try
                {
                    var transcript = new StringBuilder();
                    long? firstContentAt = null;
                    long? firstReasoningAt = null;

                    // Raw generator output is turned into typed events and then wrapped in a stall
                    // watch. The stall callback only logs the stall duration, characters emitted
                    // so far, prompt size and GPU state.
                    var events = ReadChatStreamEventsAsync(
                        generator.GenerateChatStreamAsync(messages, generationOptions, ctx.RequestAborted),
                        ctx.RequestAborted);
                    var watched = WithStallWatchAsync(
                        events,
                        stalledFor =>
                        {
                            var logger = GetLogger(ctx);
                            if (logger != null)
                            {
                                LogGenerationStalled(logger, servedModel, (long)stalledFor.TotalMilliseconds, generatedChars, inputTokens, manager.IsGpuActive);
                            }
                        },
                        ctx.RequestAborted);

                    await foreach (var evt in watched)
                    {
                        switch (evt)
                        {
                            // Prompt progress marks activity for the caller's session but does not
                            // start the stream.
                            case PromptProgressEvent:
                                activity?.Mark(CallerScope.AgentSessionId(ctx));
                                break;

                            // Reasoning progress commits the stream headers and records the first
                            // reasoning time for the prefill measurement, but no reasoning text is
                            // written to the client.
                            case ReasoningProgressEvent:
                                firstReasoningAt ??= Stopwatch.GetTimestamp();
                                await BeginStreamAsync();
                                break;

                            case ContentDeltaEvent delta:
                            {
                                // Each text delta becomes one SSE data frame, flushed at once. It
                                // is also appended to the transcript used for token counting when
                                // the model reports no usage.
                                firstContentAt ??= Stopwatch.GetTimestamp();
                                await BeginStreamAsync();
                                generatedChars += delta.Content.Length;
                                transcript.Append(delta.Content);
                                var chunk = JsonSerializer.Serialize(new
                                {
                                    id,
                                    created,
                                    model = servedModel,
                                    @object = "chat.completion.chunk",
                                    choices = new[] { new { index = 0, delta = new { content = delta.Content }, finish_reason = default(string) } },
                                });
                                await ctx.Response.WriteAsync("data: " + chunk + "\n\n", ctx.RequestAborted);
                                await ctx.Response.Body.FlushAsync(ctx.RequestAborted);
                                break;
                            }

                            // This case must stay before the general tool-call case. When the
                            // request declared no tools, tool calls are logged and dropped, with
                            // nothing written and the stream not started.
                            case ToolCallsDeltaEvent ignoredCalls when !hasTools:
                            {
                                var logger = GetLogger(ctx);
                                if (logger != null)
                                {
                                    LogToolCallsWithoutTools(logger, servedModel, ignoredCalls.ToolCalls.Count);
                                }
                                break;
                            }

                            case ToolCallsDeltaEvent toolDelta:
                            {
                                firstContentAt ??= Stopwatch.GetTimestamp();
                                await BeginStreamAsync();
                                toolCallCount += toolDelta.ToolCalls.Count;
                                foreach (var call in toolDelta.ToolCalls)
                                {
                                    // The transcript gets one "name arguments" line per call,
                                    // separated by newlines from any earlier content.
                                    if (transcript.Length > 0)
                                    {
                                        transcript.Append('\n');
                                    }
                                    transcript.Append(call.Name).Append(' ').Append(call.Arguments);
                                }
                                // The index is the call's position within this delta, so it
                                // restarts at 0 for each delta event.
                                var toolCalls = toolDelta.ToolCalls
                                    .Select((tc, idx) => new { index = idx, id = tc.Id, type = "function", function = new { name = tc.Name, arguments = tc.Arguments } })
                                    .ToArray();
                                var toolChunk = JsonSerializer.Serialize(new
                                {
                                    id,
                                    created,
                                    model = servedModel,
                                    @object = "chat.completion.chunk",
                                    choices = new[] { new { index = 0, delta = new { tool_calls = toolCalls }, finish_reason = default(string) } },
                                });
                                await ctx.Response.WriteAsync("data: " + toolChunk + "\n\n", ctx.RequestAborted);
                                await ctx.Response.Body.FlushAsync(ctx.RequestAborted);
                                break;
                            }

                            case FinishEvent end:
                            {
                                // Without tools, ToolLessFinish supplies the finish reason and
                                // reported flag sent to the client. The unmodified event is still
                                // kept, because its usage and timings feed the logs.
                                var effective = hasTools ? end : ToolLessFinish(end);
                                finishReason = effective.FinishReason;
                                modelReported = effective.ModelReported;
                                finish = end;
                                break;
                            }
                        }
                    }

                    var streamLogger = GetLogger(ctx);
                    if (streamLogger != null)
                    {
                        var elapsedMs = (long)Stopwatch.GetElapsedTime(started).TotalMilliseconds;
                        // A run with no text and no tool calls is logged as an empty generation,
                        // with the model's own completion-token figure if it gave one.
                        if (generatedChars == 0 && toolCallCount == 0)
                        {
                            LogGeneratedNothing(streamLogger, servedModel, modelReported, finishReason, inputTokens,
                                finish?.Usage?.CompletionTokens, elapsedMs, manager.IsGpuActive);
                        }
                        else
                        {
                            // PrefillAnchor picks a timestamp from the first reasoning and first
                            // content times and whether usage was reported. When it returns none,
                            // the whole elapsed time counts as prefill.
                            var prefillMs = PrefillAnchor(firstReasoningAt, firstContentAt, finish?.Usage != null) is long anchor
                                ? (long)Stopwatch.GetElapsedTime(started, anchor).TotalMilliseconds
                                : elapsedMs;
                            var completionText = transcript.Length > 0 ? transcript.ToString() : null;
                            // A delegate is passed rather than a count, so UsageForAsync decides
                            // whether counting the transcript is needed. A null transcript is
                            // passed when nothing was appended.
                            var (_, completionTokens) = await UsageForAsync(finish?.Usage, inputTokens,
                                () => CountCompletionTokensAsync(generator, completionText, ctx.RequestAborted));
                            // RateFor gets the model's timings, the measured prefill and a locally
                            // computed decode rate. It returns the prefill time and decode rate to
                            // log, together with a label for their source.
                            var (ratePrefillMs, decodeTokPerSec, rateSource) = RateFor(finish?.Timings, prefillMs,
                                ComputeDecodeTokPerSec(completionTokens, elapsedMs, prefillMs));
                            LogGenerated(streamLogger, servedModel, generatedChars, toolCallCount, modelReported, finishReason, inputTokens,
                                completionTokens, elapsedMs, ratePrefillMs, decodeTokPerSec, rateSource,
                                finish?.Timings?.CachedPromptTokens, manager.IsGpuActive);
                        }
                    }

                    // Called again so that a generation with no visible events still sends headers
                    // before the closing frames.
                    await BeginStreamAsync();
                    var finalChunk = JsonSerializer.Serialize(new
                    {
                        id,
                        created,
                        model = servedModel,
                        @object = "chat.completion.chunk",
                        choices = new[] { new { index = 0, delta = new { }, finish_reason = finishReason } },
                    });
                    // The final chunk has an empty delta and carries the finish reason. The
                    // "[DONE]" frame after it ends the event stream.
                    await ctx.Response.WriteAsync("data: " + finalChunk + "\n\n", ctx.RequestAborted);
                    await ctx.Response.WriteAsync("data: [DONE]\n\n", ctx.RequestAborted);
                    await ctx.Response.Body.FlushAsync(ctx.RequestAborted);
                }
                catch (OperationCanceledException)
                {
                    var logger = GetLogger(ctx);
                    if (logger != null)
                    {
                        var elapsedMs = (long)Stopwatch.GetElapsedTime(started).TotalMilliseconds;
                        // The stall watch and generator share the request token, but the label
                        // still distinguishes a client abort ("client") from any other
                        // cancellation ("server").
                        LogStreamAbandoned(logger, servedModel, elapsedMs, generatedChars, toolCallCount,
                            ctx.RequestAborted.IsCancellationRequested ? "client" : "server");
                    }
                }
                catch (ContextLengthExceededException ex)
                {
                    // An overflow raised during generation is written according to whether headers
                    // have already gone out.
                    await WriteContextOverflowAsync(ctx, streamStarted, ex.TokenCount, ex.MaxContextLength);
                }
                catch (Exception ex)
                {
                    var logger = GetLogger(ctx);
                    if (logger != null)
                    {
                        var totalChars = messages.Sum(m => m.Content?.Length ?? 0);
                        var roles = string.Join(",", messages.Select(m => m.Role));
                        LogStreamingGenerationFailed(logger, ex, servedModel, inputTokens, messages.Count, totalChars, roles);
                    }
                    // The exception is sanitized before it reaches the user. Before the stream
                    // starts it becomes a 503 JSON error. Afterwards the status can no longer
                    // change, so a failure frame is written in the stream and the response is
                    // aborted.
                    var userMessage = ChatErrorMessageSanitizer.SanitizeForUser(ex);
                    if (!streamStarted)
                    {
                        await WriteLocalRouteError(ctx, 503, "local_model_generation_failed", userMessage);
                    }
                    else
                    {
                        await WriteStreamingFailureAndAbort(ctx, "server_error", userMessage);
                    }
                }
            }
            else
            {
                var nonStreamStarted = Stopwatch.GetTimestamp();

                // Only empty outcomes are logged on the non-streaming path. A normal completion
                // returns here without logging.
                void LogNonStreamOutcome(bool generatedNothing, bool modelReported, string finishReason, int? completionTokens)
                {
                    var logger = GetLogger(ctx);
                    if (logger == null || !generatedNothing)
                    {
                        return;
                    }
                    var elapsedMs = (long)Stopwatch.GetElapsedTime(nonStreamStarted).TotalMilliseconds;
                    LogGeneratedNothing(logger, servedModel, modelReported, finishReason, inputTokens, completionTokens, elapsedMs, manager.IsGpuActive);
                }

                try
                {
                    if (hasTools)
                    {
                        // With tools declared, the non-streaming tool-calling API is used instead
                        // of the stream reader.
                        var result = await generator.GenerateChatWithToolsAsync(messages, generationOptions, ctx.RequestAborted);
                        // The model's own finish reason wins. Otherwise the reason is "tool_calls"
                        // when calls were returned and "stop" when none were. Whether the model
                        // supplied a reason is passed to the log as the reported flag.
                        var finishReason = !string.IsNullOrEmpty(result.FinishReason)
                            ? result.FinishReason
                            : result.HasToolCalls ? "tool_calls" : "stop";
                        LogNonStreamOutcome(
                            !result.HasToolCalls && string.IsNullOrEmpty(result.Content),
                            !string.IsNullOrEmpty(result.FinishReason),
                            finishReason,
                            result.Usage?.CompletionTokens);

                        object message;
                        if (!result.HasToolCalls)
                        {
                            // A plain reply gets an empty string instead of null content. A reply
                            // with tool calls passes Content through as it is.
                            message = new { role = "assistant", content = result.Content ?? "" };
                        }
                        else
                        {
                            message = new
                            {
                                role = "assistant",
                                content = result.Content,
                                tool_calls = result.ToolCalls
                                    .Select(tc => new { id = tc.Id, type = "function", function = new { name = tc.FunctionName, arguments = tc.Arguments } })
                                    .ToArray(),
                            };
                        }

                        // The prompt and completion counts come from the model's usage or from
                        // local counting. The total is their sum, for example 120 + 30 = 150.
                        var (promptTokens, completionTokens) = await UsageForAsync(result.Usage, inputTokens,
                            () => CountCompletionTokensAsync(generator, result.Content, ctx.RequestAborted));
                        await ctx.Response.WriteAsJsonAsync(new
                        {
                            id,
                            created,
                            model = servedModel,
                            @object = "chat.completion",
                            choices = new[] { new { index = 0, message, finish_reason = finishReason } },
                            usage = new { prompt_tokens = promptTokens, completion_tokens = completionTokens, total_tokens = promptTokens + completionTokens },
                        });
                    }
                    else
                    {
                        // Without tools, the reply is still generated as a stream under the same
                        // stall watch and gathered into one result. The stall log reports 0
                        // characters because progress is not tracked on this path.
                        var collected = await CollectTextCompletionAsync(
                            WithStallWatchAsync(
                                ReadChatStreamEventsAsync(
                                    generator.GenerateChatStreamAsync(messages, generationOptions, ctx.RequestAborted),
                                    ctx.RequestAborted),
                                stalledFor =>
                                {
                                    var logger = GetLogger(ctx);
                                    if (logger != null)
                                    {
                                        LogGenerationStalled(logger, servedModel, (long)stalledFor.TotalMilliseconds, 0, inputTokens, manager.IsGpuActive);
                                    }
                                },
                                ctx.RequestAborted),
                            ctx.RequestAborted);

                        // Any tool calls the model emitted despite no tools being declared were
                        // counted while collecting and are logged here, not returned.
                        if (collected.DroppedToolCalls > 0)
                        {
                            var logger = GetLogger(ctx);
                            if (logger != null)
                            {
                                LogToolCallsWithoutTools(logger, servedModel, collected.DroppedToolCalls);
                            }
                        }

                        var content = collected.Content;
                        LogNonStreamOutcome(
                            content.Length == 0 && collected.DroppedToolCalls == 0,
                            collected.ModelReported,
                            collected.FinishReason,
                            collected.Usage?.CompletionTokens);

                        var (promptTokens, completionTokens) = await UsageForAsync(collected.Usage, inputTokens,
                            () => CountCompletionTokensAsync(generator, content, ctx.RequestAborted));
                        await ctx.Response.WriteAsJsonAsync(new
                        {
                            id,
                            created,
                            model = servedModel,
                            @object = "chat.completion",
                            choices = new[] { new { index = 0, message = new { role = "assistant", content }, finish_reason = collected.FinishReason } },
                            usage = new { prompt_tokens = promptTokens, completion_tokens = completionTokens, total_tokens = promptTokens + completionTokens },
                        });
                    }
                }
                catch (OperationCanceledException)
                {
                }
                catch (ContextLengthExceededException ex)
                {
                    // Nothing has been streamed on this path, so an overflow is always written as
                    // a plain error response.
                    await WriteContextOverflowAsync(ctx, false, ex.TokenCount, ex.MaxContextLength);
                }
                catch (Exception ex)
                {
                    var logger = GetLogger(ctx);
                    if (logger != null)
                    {
                        var totalChars = messages.Sum(m => m.Content?.Length ?? 0);
                        var roles = string.Join(",", messages.Select(m => m.Role));
                        LogStreamingGenerationFailed(logger, ex, servedModel, inputTokens, messages.Count, totalChars, roles);
                    }
                    // Other failures get the same sanitized 503 as an unstarted stream.
                    await WriteLocalRouteError(ctx, 503, "local_model_generation_failed", ChatErrorMessageSanitizer.SanitizeForUser(ex));
                }
            }
        }
        finally
        {
            // Early returns inside the try, such as a token-count failure or an overflow, also
            // pass through here, so the gate lease is always released once it has been acquired.
            lease?.Dispose();
        }
    }
}
