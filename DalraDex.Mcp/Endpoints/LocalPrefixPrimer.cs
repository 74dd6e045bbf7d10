using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using DesktopHost.Files;
using DalraDex.Rag.Services;
using DalraDex.Search;
using LMSupply.Generator.Abstractions;
using LMSupply.Generator.Models;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Logging;

namespace DalraDex.Mcp.Endpoints;

public static partial class LocalPrefixPrimer
{
    /// <summary>JSON file under <c>{FilerHome}/run</c>, where the local prefix is kept between runs.</summary>
    public const string FileName = "local-prefix.json";

    /// <summary>Served-model marker written into the kept file; never sent to the model.</summary>
    internal const string ServedModelField = "filer_served_model";

    /// <summary>
    /// Process-wide rather than per filer home: a body identical to the last one recorded is
    /// skipped whichever home it targets. The lock keeps the compare and the update together across
    /// concurrent requests.
    /// </summary>
    private static readonly Lock RecordLock = new();
    private static string? _lastRecorded;

    /// <summary>The kept prefix's resting place — one file per filer home.</summary>
    public static string PathIn(string filerHome) =>
        Path.Combine(filerHome, "run", FileName);

    /// <summary>
    /// The first-call prefix of a local chat request, as the body the route can answer with: the system
    /// messages plus one stand-in turn, with sampling pinned to its first-turn values. Null when the request
    /// is not a first call, or is not an OpenAI body.
    /// </summary>
    internal static JsonObject? FirstCallPrefix(JsonElement request, string servedModel)
    {
        // A body that is not an object, or that has no array-valued messages, cannot be a chat
        // request, so nothing is primed from it.
        if (request.ValueKind != JsonValueKind.Object
            || !request.TryGetProperty("messages", out var messages)
            || messages.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        var prefixMessages = new JsonArray();
        foreach (var message in messages.EnumerateArray())
        {
            var role = message.TryGetProperty("role", out var r) ? r.GetString() : null;
            // Any assistant or tool turn means the conversation is past its first call, so the
            // whole request is refused, not just that turn.
            if (role is "assistant" or "tool")
            {
                return null; // not a first call
            }

            // Only system and developer turns are kept. The caller's user turns are dropped, so
            // the prefix depends on the stable block and not on the prompt.
            if (role is "system" or "developer")
            {
                prefixMessages.Add(JsonNode.Parse(message.GetRawText()));
            }
        }

        // With no system or developer block there is no stable prefix worth prefilling.
        if (prefixMessages.Count == 0)
        {
            return null;
        }

        var prefix = new JsonObject();
        foreach (var property in request.EnumerateObject())
        {
            // These are dropped because the messages are rebuilt below, max_tokens is pinned to 1,
            // and replay reads the stream rather than an answer.
            if (property.Name is "messages" or "stream" or "stream_options" or "max_tokens" or "max_completion_tokens")
            {
                continue;
            }

            // Every other field, sampling included, is copied as sent, so the replay builds the
            // same prefix the next real call will.
            prefix[property.Name] = JsonNode.Parse(property.Value.GetRawText());
        }

        prefixMessages.Add(new JsonObject { ["role"] = "user", ["content"] = "." });
        prefix["messages"] = prefixMessages;
        // Only the prefill is wanted; one token is the least generation that still runs it.
        prefix["max_tokens"] = 1;
        // ReplayAsync compares this marker with the loaded model and refuses to prime on a
        // mismatch.
        prefix[ServedModelField] = servedModel;
        return prefix;
    }

    /// <summary>
    /// Keeps a local request's first-call prefix on disk, when it is one. A caller's own prompt is
    /// overwhelmingly its <em>first</em> call (no prior local turn to compare), so this is what the next run's
    /// priming replays — whichever prompt that next caller sends.
    /// </summary>
    public static void Record(JsonElement request, string servedModel, string filerHome, ILogger? logger)
    {
        var prefix = FirstCallPrefix(request, servedModel);
        if (prefix is null)
        {
            return;
        }

        // The serialised text is the comparison key, so the same fields in another order count as
        // a new prefix and are written again.
        var body = prefix.ToJsonString();
        lock (RecordLock)
        {
            if (body == _lastRecorded)
            {
                return;
            }

            // Set before the write: if the write below fails, the same body is not retried in this
            // process.
            _lastRecorded = body;
        }

        try
        {
            var path = PathIn(filerHome);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            AtomicFile.WriteAllText(path, body);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            logger?.LogRecordFailed(ex);
        }
    }

    /// <summary>
    /// Primes the served model's first-call prefix, off the startup critical path:
    /// the first chat after start then reuses the prefix instead of prefilling the whole stable block in
    /// the caller's time. Best-effort by construction — any miss leaves the old behaviour; the GPU slot is
    /// only ever taken while no request runs, so a caller is never held behind priming.
    /// </summary>
    public static async Task<string> ReplayAsync(
        LocalModelManager manager, LocalInferenceGate? gate, string filerHome,
        ILogger? logger, CancellationToken ct)
    {
        // No kept file means no earlier run recorded a first call: "none".
        var body = AtomicFile.ReadAllTextSharedIfExists(PathIn(filerHome));
        if (body is null)
        {
            return "none";
        }

        JsonElement prefix;
        try
        {
            // Clone gives an element that does not depend on the parsed document.
            prefix = JsonDocument.Parse(body).RootElement.Clone();
        }
        catch (JsonException ex)
        {
            logger?.LogReplayFailed(ex);
            return "none";
        }

        var servedModel = prefix.TryGetProperty(ServedModelField, out var v) ? v.GetString() : null;
        var model = manager.CurrentModel;

        // Only the model that wrote the file may be primed: another model's prefix warms nothing its
        // own first call reuses, and on a crowded GPU it would displace a resident one.
        if (model is null
            || !string.Equals(servedModel, manager.CurrentModelId, StringComparison.Ordinal))
        {
            return "other-model";
        }

        // IsGpuActive is nullable; an unknown GPU state counts as no GPU.
        if (manager.IsGpuActive != true)
        {
            return "no-gpu";
        }

        // The prefill below is the longest compute the worker does — a request arriving mid-prime would
        // wait inside the inference lock for all of it. So the slot is taken only while NO request runs:
        // a quick wait yields to real work right away, a longer one still primes once the worker
        // is genuinely free. A caller holds the slot at most its own first-call prefill — the cost the
        // prime was about to spend — and afterwards the prefix is warm for them besides.
        IDisposable? slot = null;
        if (gate is not null)
        {
            // This is checked before waiting, so a queue that is already busy is never joined.
            if (gate.QueueDepth > 0)
            {
                return "busy";
            }

            // This runs outside the try blocks below, so a cancellation while waiting reaches the
            // caller as an exception rather than a status.
            slot = await gate.AcquireAsync(ct);
        }

        // Linked so that either the outer token or the watcher below stops the generation.
        using var giveUp = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
            var stopwatch = Stopwatch.StartNew();

            // Picked up mid-prime: a caller wants the worker, and the prime must not hold it longer than
            // the prefill it is there to spare. Cancelling makes the response below read as canceled,
            // which yields the same way an outside cancellation does.
            _ = Task.Run(async () =>
            {
                // Polls every 200 ms. It ends when giveUp is cancelled, which the finally below
                // always does.
                while (!giveUp.IsCancellationRequested)
                {
                    // With no gate there is no queue to watch, so priming only stops on the outer
                    // token.
                    if (gate?.QueueDepth > 0)
                    {
                        await giveUp.CancelAsync();
                        break;
                    }

                    try
                    {
                        await Task.Delay(200, giveUp.Token);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                }
            }, CancellationToken.None);

            try
            {
                var messages = LocalModelsEndpoints.ParseOpenAIMessages(prefix.GetProperty("messages"));
                var options = LocalModelsEndpoints.ParseGenerationOptions(prefix, manager.ContextLength, 0);
                await foreach (var _ in model.GenerateChatStreamAsync(messages, options, giveUp.Token))
                {
                    // The prefill is the point; the generated token is thrown away.
                }

                logger?.LogPrimed(manager.CurrentModelId ?? "?", stopwatch.ElapsedMilliseconds);
                return "primed";
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                logger?.LogYielded(stopwatch.ElapsedMilliseconds);
                return "busy";
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Priming is an optimisation; failure only costs the next caller the old latency.
                logger?.LogReplayFailed(ex);
                return "failed";
            }
            finally
            {
                // Stops the watcher on every path, and does so before the slot is released in the
                // outer finally.
                await giveUp.CancelAsync();
            }
        }
        finally
        {
            // Null when there is no gate. Otherwise the slot is released on every path once it was
            // acquired.
            slot?.Dispose();
        }
    }
}

public static partial class LocalPrefixPrimer
{
    [LoggerMessage(Level = LogLevel.Warning, Message = "The local route's first-call prefix could not be kept")]
    private static partial void LogRecordFailed(this ILogger logger, Exception ex);

    [LoggerMessage(Level = LogLevel.Information, Message = "Local prefix primed on {Model} in {ElapsedMs} ms (the first chat after start reuses it)")]
    private static partial void LogPrimed(this ILogger logger, string model, long elapsedMs);

    [LoggerMessage(Level = LogLevel.Information, Message = "Local prefix priming gave the slot to a waiting request after {ElapsedMs} ms")]
    private static partial void LogYielded(this ILogger logger, long elapsedMs);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Local prefix priming failed")]
    private static partial void LogReplayFailed(this ILogger logger, Exception ex);
}
