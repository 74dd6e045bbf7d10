/*
 * Maps the HTTP routes for on-device models: listing downloaded and recommended models, checking
 * and describing cache state, deleting and downloading models, and answering OpenAI-style model
 * queries. Each handler resolves its services from the request's service provider, so a missing
 * LocalModelManager, ModelLifecycle or options registration degrades to a fallback value or a
 * message instead of failing. Deletion percent-decodes the route id, refuses ids in the in-use
 * set, then tells a foreign download apart from an absent one. Downloads run as a producer task
 * that feeds a channel, while the request loop drains that channel into server-sent events, then
 * warms the model and reports completion.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using System.Threading.Tasks;
using DalraDex.Rag.Services;
using DalraDex.Rag.Options;
using LMSupply;
using LMSupply.Generator;
using LMSupply.Generator.Abstractions;
using LMSupply.Download;
using LMSupply.Lifecycle;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace DalraDex.Mcp.Endpoints;

public static partial class LocalModelsEndpoints
{
    /// <summary>
    /// Kind key passed to every ModelLifecycle status, download and warm-up call here, so these
    /// routes only ask the lifecycle about generator models.
    /// </summary>
    private const string GeneratorKind = "generator";

    /// <summary>
    /// The LoggerMessage attribute supplies each partial logging method's body; callers in this
    /// class pass a logger that may be null, so they check it before logging.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Error, Message = "Counting the prompt's tokens failed on {ModelId} — answered as a failed generation; the model stays loaded (a server that exited is replaced on its next call).")]
    private static partial void LogTokenCountFailed(ILogger logger, Exception ex, string modelId);

    // Make lazy auto-load observable in the log.
    [LoggerMessage(Level = LogLevel.Information, Message = "No local model resident — lazy auto-loading {ModelId} for first chat message (ISSUE-183).")]
    private static partial void LogLazyAutoLoad(ILogger logger, string modelId);

    [LoggerMessage(Level = LogLevel.Information, Message = "Chat request held {HeldMs} ms until the local model finished loading ({ModelId}) — served instead of the still-loading stand-in (HD-147).")]
    private static partial void LogWarmGateHeld(ILogger logger, long heldMs, string modelId);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Completion token count failed — usage.completion_tokens reported as 0 (ISSUE-193).")]
    private static partial void LogCompletionTokenCountFailed(ILogger logger, Exception ex);

    [LoggerMessage(Level = LogLevel.Debug, Message = "Rejected invalid request body on {Endpoint} (ISSUE-193).")]
    private static partial void LogInvalidRequestBody(ILogger logger, string endpoint, Exception ex);

    [LoggerMessage(Level = LogLevel.Error, Message = "Streaming generation failed for {Model} (promptTokens={PromptTokens}, messagesCount={MessagesCount}, totalMessageChars={TotalMessageChars}, messageRoles=[{MessageRoles}]) — the client gets an error, not an answer (LocalRouteWire).")]
    private static partial void LogStreamingGenerationFailed(ILogger logger, Exception ex,
        string model, int promptTokens, int messagesCount, int totalMessageChars, string messageRoles);

    [LoggerMessage(Level = LogLevel.Information,
        Message = "Generated for {Model}: chars={Chars} toolCalls={ToolCalls} modelReportedFinish={ModelReported} finish={Finish} promptTokens={PromptTokens} completionTokens={CompletionTokens} elapsedMs={ElapsedMs} prefillMs={PrefillMs} decodeTokPerSec={DecodeTokPerSec} rateSource={RateSource} cachedPromptTokens={CachedPromptTokens} isGpuActive={IsGpuActive}")]
    private static partial void LogGenerated(ILogger logger,
        string model, int chars, int toolCalls, bool modelReported, string finish,
        int promptTokens, int completionTokens, long elapsedMs,
        long prefillMs, double decodeTokPerSec, string rateSource,
        int? cachedPromptTokens, bool? isGpuActive);

    // The model emitted tool calls under a caller that offered none; the response leaves them out.
    [LoggerMessage(Level = LogLevel.Warning,
        Message = "{Model} produced {Count} tool call(s) for a request that offered no tools — left out of the response.")]
    private static partial void LogToolCallsWithoutTools(ILogger logger, string model, int count);

    [LoggerMessage(Level = LogLevel.Warning,
        Message = "Generated nothing for {Model}: no content and no tool call were produced; the caller receives an empty completion (modelReportedFinish={ModelReported} finish={Finish} promptTokens={PromptTokens} completionTokens={CompletionTokens} elapsedMs={ElapsedMs} isGpuActive={IsGpuActive}).")]
    private static partial void LogGeneratedNothing(ILogger logger,
        string model, bool modelReported, string finish,
        int promptTokens, int? completionTokens, long elapsedMs, bool? isGpuActive);
    [LoggerMessage(Level = LogLevel.Warning,
        Message = "No output from {Model} for {IdleMs} ms ({Chars} char(s) streamed so far, promptTokens={PromptTokens}, isGpuActive={IsGpuActive}) — the local model server may have stopped processing this request; still waiting for the caller's own timeout.")]
    private static partial void LogGenerationStalled(ILogger logger,
        string model, long idleMs, int chars, int promptTokens, bool? isGpuActive);

    [LoggerMessage(Level = LogLevel.Warning,
        Message = "Generation for {Model} was abandoned by the {Origin} after {WaitedMs} ms with {Chars} char(s) and {ToolCalls} tool call(s) streamed; the caller sees an empty completion.")]
    private static partial void LogStreamAbandoned(ILogger logger,
        string model, long waitedMs, int chars, int toolCalls, string origin);

    // Cache-size failures only fall back to 0, so they are logged at Debug.
    [LoggerMessage(Level = LogLevel.Debug, Message = "Local model cache size unavailable for {Scope} (ISSUE-193).")]
    private static partial void LogCacheSizeUnavailable(ILogger logger, string scope, Exception ex);

    /// <summary>
    /// Resolves a fresh category logger per request; yields null when no ILoggerFactory is
    /// registered, which is why call sites guard with `is not null`.
    /// </summary>
    private static ILogger? GetLogger(HttpContext ctx) =>
        ctx.RequestServices.GetService<ILoggerFactory>()?.CreateLogger("DalraDex.Mcp.LocalModels");

    /// <summary>
    /// Registers all local-model and OpenAI-compatible routes on the app; handlers are static and
    /// keep no state between requests apart from what the resolved services hold.
    /// </summary>
    public static void MapLocalModelsEndpoints(this WebApplication app)
    {
        // Catalog discovery
        app.MapGet("/api/local/models", HandleList);
        app.MapGet("/api/local/models/current", HandleCurrent);
        // The catch-all segment lets ids containing '/' reach the handler; RouteId decodes them
        // before use.
        app.MapGet("/api/local/models/cached/{*modelId}", HandleCachedCheck);
        // The explicit delegate cast fixes the handler's signature to a single HttpContext
        // parameter, so the endpoint binds nothing else from the request.
        app.MapGet("/api/local/models/describe", (Func<HttpContext, Task<IResult>>)HandleDescribe);
        app.MapDelete("/api/local/models/{*modelId}", HandleDelete);

        // Model management endpoints
        app.MapPost("/api/local/models/download", HandleDownload);
        app.MapPost("/api/local/models/switch", (Func<HttpContext, Task<IResult>>)HandleSwitch);

        // Chat completions (on-device, OpenAI-compatible)
        app.MapPost("/v1/chat/completions", HandleChatCompletions);
        app.MapGet("/v1/models", HandleOpenAIModels);
        app.MapGet("/v1/models/{modelName}", HandleOpenAIModelById);
    }

    /// <summary>
    /// Builds the model picker's list: the total cache size, every downloaded model with its in-use
    /// flag and size, and the curated generators with a downloaded flag.
    /// </summary>
    private static IResult HandleList(HttpContext ctx)
    {
        var cacheDir = DefaultCacheDir;
        var logger = GetLogger(ctx);
        long totalCacheMb = 0;
        // A failure here leaves totalCacheMb at 0; the rest of the response is still produced.
        try { totalCacheMb = CacheManager.GetTotalCacheSize(cacheDir); }
        catch (Exception ex)
        {
            if (logger is not null) LogCacheSizeUnavailable(logger, "total cache", ex);
        }

        // The size callback runs once per listed repo; the in-use set marks which entries can't be
        // deleted.
        var models = LocalModelInventory.ListDownloaded(
            cacheDir,
            InUse(ctx),
            repo =>
            {
                // Only IO and access errors fall back to 0 here; any other exception escapes and
                // fails the whole listing.
                try { return SnapshotBytes(cacheDir, repo); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // A file can vanish or lock mid-enumeration — it reports as zero.
                    if (logger is not null) LogCacheSizeUnavailable(logger, repo, ex);
                    return 0;
                }
            });

        // Case-insensitive set, so a curated entry counts as downloaded when its ONNX repo id
        // matches an on-disk id in any casing; an entry with no ONNX repo mapping is always
        // reported as not downloaded.
        var onDiskModels = models.Select(m => m.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var curated = WellKnownGenerators
            .Select(wk => new
            {
                id = wk.Id,
                label = wk.DisplayName,
                hint = wk.QualityTag,
                downloaded = LocalModelInventory.OnnxRepoOf(wk.Id) is { } onnx && onDiskModels.Contains(onnx),
            })
            .ToArray();

        // The anonymous object's property names become the JSON keys the client reads.
        return Results.Ok(new
        {
            recommended = curated,
            models,
            cacheDir,
            totalCacheMb,
        });
    }

    /// <summary>
    /// Sums the files under a model's first snapshot directory, following file links.
    /// </summary>
    internal static long SnapshotBytes(string cacheDir, string modelId)
    {
        // Only the first snapshot directory is measured; no snapshots gives 0. A linked file is
        // measured through its final target, and a target that doesn't resolve to a FileInfo adds
        // 0.
        var snaps = CacheManager.GetSnapshotDirectories(cacheDir, modelId);
        return snaps.Count == 0
            ? 0
            : new DirectoryInfo(snaps[0])
                .EnumerateFiles("*", SearchOption.AllDirectories)
                .Sum(f => f.LinkTarget is not null
                    ? (f.ResolveLinkTarget(true) as FileInfo)?.Length ?? 0
                    : f.Length);
    }

    /// <summary>
    /// The model picker's IN USE / DELETE gate: the resident local model and the loaded cache entries.
    /// </summary>
    private static IReadOnlySet<string> InUse(HttpContext ctx)
    {
        // The manager may be absent, in which case info can be null and a null model path is
        // passed on, so only the loaded cache entries mark models as in use.
        var info = DiagnosticsEndpoints.TryGetModelInfo(
            ctx.RequestServices.GetService<LocalModelManager>(), GetLogger(ctx));
        return LocalModelInventory.InUse(info?.ModelPath, LocalModelCache.LoadedModels());
    }

    private static IResult HandleDelete(string modelId, HttpContext ctx)
    {
        try
        {
            // The in-use set is recomputed on every delete request, so a model loaded a moment ago
            // is refused.
            return Results.Ok(DeleteRequested(DefaultCacheDir, modelId, InUse(ctx)));
        }
        catch (Exception ex)
        {
            // Any exception becomes a 500 problem response carrying the exception message and the
            // machine-readable code model_delete_failed.
            return Results.Problem(
                detail: ex.Message,
                statusCode: 500,
                title: "Failed to delete model",
                extensions: new Dictionary<string, object?> { ["code"] = "model_delete_failed" });
        }
    }

    /// <summary>
    /// The DELETE route's `{*modelId}` catch-all hands over the raw path, so a percent-encoded id
    /// such as `unsloth%2FQwen3.5-2B-Q4_K_M-GGUF` is percent-decoded before any cache comparison.
    /// </summary>
    internal static string RouteId(string raw) => Uri.UnescapeDataString(raw);

    /// <summary>
    /// Deletes one downloaded model, refusing while Filer is actually running it.
    /// </summary>
    internal static DeleteModelResult DeleteRequested(
        string cacheDir, string routeId, IReadOnlySet<string> inUse)
    {
        // Decoding happens before the in-use check, so an encoded id is compared in the same form
        // the in-use set and the cache use.
        var modelId = RouteId(routeId);
        if (inUse.Contains(modelId))
            return new DeleteModelResult(false, "Filer is using this model right now, so it can't be deleted.");

        return DeleteIn(cacheDir, modelId);
    }

    internal static DeleteModelResult DeleteIn(string cacheDir, string modelId)
    {
        if (CacheManager.DeleteModel(cacheDir, modelId))
            return new DeleteModelResult(true, null);

        // A model that is cached here but wasn't removed is another app's download in the shared
        // folder, so it is refused rather than removed.
        var isCachedHere = CacheManager.GetSnapshotDirectories(cacheDir, modelId).Count > 0;

        // Both refusals return a result with success false and a message, not an exception, so
        // HandleDelete still answers 200 with that body.
        return new DeleteModelResult(false, isCachedHere
            ? "Filer didn't download this model — another app did, and it shares the same model folder. Filer leaves those files in place."
            : "This model isn't downloaded.");
    }

    /// <summary>
    /// Streams download progress as server-sent events; the headers are set first so every outcome,
    /// including a bad body, reaches the client as an event rather than an HTTP error status.
    /// </summary>
    private static async Task HandleDownload(HttpContext ctx)
    {
        ctx.Response.ContentType = "text/event-stream";
        ctx.Response.Headers.CacheControl = "no-cache";
        ctx.Response.Headers.Connection = "keep-alive";

        string? modelId;
        try
        {
            // Malformed JSON and a missing modelId property both throw into the catch below; a
            // JSON null value yields a null id, which the blank check after it rejects.
            using var doc = await JsonDocument.ParseAsync(ctx.Request.Body);
            modelId = doc.RootElement.GetProperty("modelId").GetString();
        }
        catch (Exception ex)
        {
            var logger = GetLogger(ctx);
            if (logger is not null)
                LogInvalidRequestBody(logger, "POST /api/local/models/download", ex);
            await WriteSSE(ctx, new { type = "Error", message = "Invalid request body" });
            return;
        }

        if (string.IsNullOrWhiteSpace(modelId))
        {
            await WriteSSE(ctx, new { type = "Error", message = "modelId is required" });
            return;
        }

        var lifecycle = ctx.RequestServices.GetService<ModelLifecycle>();
        if (lifecycle is null)
        {
            // Model pipelines are off — say why rather than closing the stream.
            await WriteSSE(ctx, new { type = "Error", message = "Local models are turned off in this installation." });
            return;
        }

        // An already cached model skips the download entirely but is still warmed before Complete
        // is sent.
        var status = await lifecycle.GetStatusAsync(GeneratorKind, modelId, ctx.RequestAborted);
        if (status.State == ModelState.Cached)
        {
            await WarmAfterDownloadAsync(ctx, modelId);
            await WriteSSE(ctx, new { type = "Complete", modelId, progress = 100 });
            return;
        }

        // The unbounded single-reader channel separates the download producer from the SSE writer:
        // only the task below writes, and only the request loop reads.
        var channel = Channel.CreateUnbounded<object>(new UnboundedChannelOptions { SingleReader = true });
        var tracker = new DownloadProgressTracker(10, 200);
        // Started before the producer begins and disposed in the producer's finally block, so it
        // lives exactly as long as the download attempt.
        tracker.Start();

        var manager = ctx.RequestServices.GetService<DalraDex.Rag.Services.LocalModelManager>();
        var ending = new ModelDownloadTracker();
        // Expect(null) is always called; Abandon follows when ConsentedModelDownload.Joins reports
        // the status as joinable, and otherwise the tracker's Updated event feeds Report in the
        // fresh-download branch.
        ending.Expect(null);
        if (DalraDex.Rag.Services.ConsentedModelDownload.Joins(status))
        {
            ending.Abandon();
        }
        // Written only by the producer and read only after downloadTask is awaited, so the request
        // loop sees its final value.
        Exception? downloadError = null;

        var downloadTask = Task.Run(async () =>
        {
            try
            {
                // Joining needs both a download already in progress and a registered manager;
                // otherwise a fresh download-and-warm run starts.
                if (status.State == ModelState.Downloading && manager is not null)
                {
                    // Join the already-running download and relay its progress events.
                    await ConsentedModelDownload.RunAsync(lifecycle, GeneratorKind, modelId,
                        joined =>
                        {
                            // Only events that carry progress are relayed; TryWrite on an
                            // unbounded channel doesn't wait for the reader.
                            if (joined.Progress is { } p)
                                channel.Writer.TryWrite(DownloadProgressEvent.ForProgress(modelId, p));
                        },
                        ctx.RequestAborted);
                }
                else
                {
                    // Subscribed before DownloadAndWarmAsync starts, so the first tracker update
                    // already reaches the end tracker.
                    tracker.Updated += ending.Report;
                    await foreach (var evt in lifecycle.DownloadAndWarmAsync(
                        GeneratorKind,
                        modelId,
                        new Progress<DownloadProgress>(p => tracker.Update(p)),
                        tracker,
                        ctx.RequestAborted))
                    {
                        // Lifecycle events are forwarded unchanged and serialized as-is by
                        // WriteSSE.
                        await channel.Writer.WriteAsync(evt);
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is captured rather than rethrown so the request loop can turn it
                // into an Error event after the stream drains.
                downloadError = ex;
            }
            finally
            {
                tracker.Dispose();
                // Completing the writer on every path is what ends the ReadAllAsync loop below;
                // without it the response would never finish.
                channel.Writer.Complete();
            }
        });

        // Drains until the producer completes the writer; each event is written to the response as
        // it arrives.
        await foreach (var evtObj in channel.Reader.ReadAllAsync())
        {
            await WriteSSE(ctx, evtObj);
        }

        // Ensures the producer has fully finished, including its finally block, before its outcome
        // is inspected.
        await downloadTask;

        // Cancellation, for example through RequestAborted when the client disconnects, is
        // reported with a fixed message instead of the exception text.
        if (downloadError is OperationCanceledException)
        {
            await WriteSSE(ctx, new { type = "Error", message = "Download cancelled" });
        }
        else if (downloadError is not null)
        {
            await WriteSSE(ctx, new { type = "Error", message = downloadError.Message });
        }
        else
        {
            // The download completed — the pending offer is spent.
            manager?.SetPendingDownloadConsent(null);
            // Warm-up runs before Complete is sent, so the client's Complete event follows the
            // load attempt.
            await WarmAfterDownloadAsync(ctx, modelId);
            await WriteSSE(ctx, new { type = "Complete", modelId, progress = 100 });
        }
    }

    /// <summary>The warm-up WarmupService defers for consent: the model now on disk loads unless one is resident.</summary>
    private static async Task WarmAfterDownloadAsync(HttpContext ctx, string modelId)
    {
        // With no manager registered this is a no-op; the single downloaded id is the only
        // candidate, loaded with the offline context limit.
        if (ctx.RequestServices.GetService<LocalModelManager>() is { } manager)
            await manager.LoadIfNoneResidentAsync([modelId], OfflineMaxContext(ctx), null, null, ctx.RequestAborted);
    }

    // OpenAI-compatible endpoints

    private static IResult HandleOpenAIModels(HttpContext ctx)
    {
        var manager = ctx.RequestServices.GetService<LocalModelManager>();
        // Falls back to the id "local" when there is no manager or no current id; created is the
        // time of this request, not of the model.
        var modelId = manager?.CurrentModelId ?? "local";

        return Results.Ok(new
        {
            @object = "list",
            data = new[]
            {
                new
                {
                    id = modelId,
                    @object = "model",
                    created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                    owned_by = "filer",
                    // context_length lets consumers size against what's actually active
                    context_length = manager?.CurrentModel is not null
                        ? (int?)manager.ContextLength
                        : null
                }
            }
        });
    }

    private static IResult HandleOpenAIModelById(string modelName, HttpContext ctx)
    {
        var manager = ctx.RequestServices.GetService<LocalModelManager>();

        // Answers 404 in the OpenAI error shape whenever no model is loaded.
        if (manager?.CurrentModel is null)
        {
            return Results.NotFound(new
            {
                error = new { message = "No model is currently loaded", type = "invalid_request_error" }
            });
        }

        return Results.Ok(new
        {
            id = manager.CurrentModelId ?? "local",
            @object = "model",
            created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            owned_by = "filer",
            context_length = manager.ContextLength
        });
    }

    private static async Task<IResult> HandleCachedCheck(string modelId, HttpContext ctx)
    {
        // Decoded before the blank check, so an id that decodes to whitespace is rejected as
        // missing.
        modelId = RouteId(modelId);
        if (string.IsNullOrWhiteSpace(modelId))
            return Results.BadRequest(new { error = "modelId is required" });

        // Same context fit and offline check as the describe endpoint.
        var maxCtx = OfflineMaxContext(ctx);
        // Uses the same offline context limit and download probe as HandleDescribe, so both routes
        // report the same state for one id.
        return Results.Ok(await DescribeLocalModelAsync(modelId, OfflineProbe(ctx, maxCtx), maxCtx));
    }

    /// <summary>
    /// The sidecar's ModelLifecycle backs these checks. When none is registered (models off), a
    /// lifecycle over the generator artifacts alone backs the probe.
    /// </summary>
    private static Func<string, Task<bool>> OfflineProbe(HttpContext ctx, int? maxCtx)
    {
        // Without a registered lifecycle, a throwaway one over generator artifacts alone is built
        // on every call, sized to the configured context limit when there is one.
        var lifecycle = ctx.RequestServices.GetService<ModelLifecycle>();
        if (lifecycle is null)
        {
            // A null limit keeps GeneratorOptions' own default context length.
            var options = maxCtx is null
                ? new GeneratorOptions()
                : new GeneratorOptions { MaxContextLength = maxCtx };
            lifecycle = new ModelLifecycle([new GeneratorArtifacts(options)]);
        }

        return LocalModelDownloadGate.OfflineProbe(lifecycle, GetLogger(ctx));
    }

    private static async Task<IResult> HandleDescribe(HttpContext ctx)
    {
        // Splits the comma-separated ids, trims them, drops empties and removes case-insensitive
        // duplicates keeping the first; "?ids=a, b,,A" becomes ["a", "b"].
        var requested = ctx.Request.Query["ids"].ToString()
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // A query that is absent, or holds only commas and spaces, is answered with 400.
        if (requested.Count == 0)
            return Results.BadRequest(new { error = "ids is required" });

        // The context limit and the probe are computed once and shared by every requested id.
        var maxCtx = OfflineMaxContext(ctx);
        var isDownloaded = OfflineProbe(ctx, maxCtx);

        var described = new List<LocalModelDescription>(requested.Count);
        // Ids are described one at a time, so the response order matches the deduplicated request
        // order.
        foreach (var id in requested)
            described.Add(await DescribeLocalModelAsync(id, isDownloaded, maxCtx));

        return Results.Ok(described);
    }
    /// <summary>
    /// Null when the options aren't registered or no offline context limit is configured; callers
    /// then fall back to library defaults.
    /// </summary>
    private static int? OfflineMaxContext(HttpContext ctx) =>
        ctx.RequestServices.GetService<IOptions<FilerRagOptions>>()?.Value.Offline.MaxContextLength;
}
