using System.Diagnostics;
using System.Linq;
using System.IO;
using LMSupply.Generator.Abstractions;
using LMSupply.Runtime;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;
using DalraDex.Mcp.Diagnostics;
using DalraDex.Rag.Options;
using DalraDex.Rag.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace DalraDex.Mcp.Endpoints;

public static partial class DiagnosticsEndpoints
{
    [LoggerMessage(Level = LogLevel.Warning, Message = "Failed to read model info from the current model.")]
    private static partial void LogModelInfoFailed(ILogger logger, Exception ex);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Failed to read selection diagnostics from the current model.")]
    private static partial void LogSelectionDiagnosticsFailed(ILogger logger, Exception ex);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Failed to detect the primary GPU.")]
    private static partial void LogGpuDetectionFailed(ILogger logger, Exception ex);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Failed to read the environment summary.")]
    private static partial void LogEnvironmentSummaryFailed(ILogger logger, Exception ex);

    /// <summary>
    /// Null when no ILoggerFactory is registered; every Try* helper accepts a null logger and then
    /// skips logging.
    /// </summary>
    private static ILogger? GetLogger(HttpContext ctx)
        => ctx.RequestServices.GetService<ILoggerFactory>()?.CreateLogger("DalraDex.Mcp.Diagnostics");

    public static void MapDiagnosticsEndpoints(this WebApplication app)
    {
        // Local-model diagnostics surface. Frontend
        // AiModelSettings reads this to render the SelectionDiagnostics
        // + GPU summary panels. Loopback-only (HookAuth
        // middleware), no PII surfaced — only library version
        // strings + the embedder config (model + provider names).
        app.MapGet("/api/diagnostics/local-model", (Delegate)HandleLocalModel);

        // LLM defensive-path telemetry. Returns the
        // last N events from the in-memory tracker. Behind HookAuth (loopback only).
        app.MapGet("/api/diagnostics/defensive-events", (Delegate)HandleDefensiveEvents);

        // Process-wide memory diagnostic. Loopback only (HookAuth).
        // Intended for acceptance/troubleshooting: sample idle, exercise the app
        // through index + chat work, sample again.
        app.MapGet("/api/diagnostics/process", (Delegate)HandleProcess);
    }

    private static IResult HandleProcess(HttpContext ctx)
    {
        // Only a value equal to "true", ignoring case, forces a collection; a missing or any other
        // value leaves the heap untouched.
        var forceGc = ctx.Request.Query.TryGetValue("gc", out var gcValue)
                      && string.Equals(gcValue!, "true", StringComparison.OrdinalIgnoreCase);

        if (forceGc)
        {
            // The first pass queues objects with finalizers and the wait runs those finalizers.
            // The second pass reclaims what they released; without it gcHeapMb would still count
            // finalizable garbage.
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, blocking: true);
            GC.WaitForPendingFinalizers();
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, blocking: true);
        }

        using var process = Process.GetCurrentProcess();
        // Drops any cached process data so the counters below are read now.
        process.Refresh();

        var pid = process.Id;
        var handleCount = process.HandleCount;
        var threadCount = process.Threads.Count;
        // Integer division floors: 1,572,864 bytes (1.5 MiB) reports 1.
        var workingSetMb = process.WorkingSet64 / (1024 * 1024);
        var privateMemoryMb = process.PrivateMemorySize64 / (1024 * 1024);
        // Passing false means this read never collects on its own; only ?gc=true does.
        var gcHeapMb = GC.GetTotalMemory(forceFullCollection: false) / (1024 * 1024);
        var gen2Count = GC.CollectionCount(2);
        var now = DateTime.UtcNow;
        // StartTime is local time, so it is converted before subtracting from UtcNow; otherwise
        // the uptime would be off by the zone offset.
        var startUtc = process.StartTime.ToUniversalTime();
        var uptime = now - startUtc;

        // uptimeSeconds truncates toward zero: 12.9 s reports 12.
        return Results.Ok(new
        {
            pid,
            handleCount,
            threadCount,
            workingSetMb,
            privateMemoryMb,
            gcHeapMb,
            gcGen2Count = gen2Count,
            uptimeSeconds = (long)uptime.TotalSeconds,
            gcForced = forceGc,
        });
    }

    private static IResult HandleDefensiveEvents(HttpContext ctx)
    {
        var tracker = ctx.RequestServices.GetService<DalraDex.Mcp.Diagnostics.IDefensivePathTracker>();
        // With no tracker registered the answer is still 200 with an empty list, so the response
        // shape stays the same.
        if (tracker is null)
        {
            return Results.Ok(new
            {
                events = System.Array.Empty<object>(),
            });
        }

        // Defaults to 50. A missing, non-numeric, zero or negative max keeps 50; any positive
        // value passes through as given.
        var max = 50;
        if (ctx.Request.Query.TryGetValue("max", out var maxValue)
            && int.TryParse(maxValue, out var parsed)
            && parsed > 0)
        {
            max = parsed;
        }

        // Select is lazy; the projection runs when the result is serialized.
        var recentEvents = tracker.RecentEvents(max)
            .Select(e => new
            {
                atUtc = e.AtUtc,
                category = e.Category,
                detail = e.Detail,
            });

        return Results.Ok(new
        {
            events = recentEvents,
        });
    }

    private static async Task<IResult> HandleLocalModel(HttpContext ctx)
    {
        // GetService rather than GetRequiredService throughout: a missing service turns its fields
        // null instead of failing the request.
        var manager = ctx.RequestServices.GetService<LocalModelManager>();
        var ragOptions = ctx.RequestServices.GetService<IOptions<FilerRagOptions>>();
        var chatOptions = ragOptions?.Value.Chat;
        var embedderOptions = ragOptions?.Value.Embedding;
        var warmupState = ctx.RequestServices.GetService<EmbeddingWarmupState>();
        var logger = GetLogger(ctx);

        // Each LibInfo entry is wrapped — a single field that's null or
        // unavailable here shouldn't kill the whole response. The frontend
        // renders the panel either way.
        var gpu = TryBuildGpuPayload(logger);
        // Selection and model info each call GetModelInfo on their own, so one failing leaves only
        // its own field null, and a failing model logs twice.
        var selection = TryBuildSelectionPayload(manager, logger);
        var modelInfo = TryGetModelInfo(manager, logger);
        // RequestAborted cancels the DB read. Cancellation is not a SqliteException, so it
        // propagates instead of reading as no drift.
        var drift = await TryBuildEmbedderDriftPayloadAsync(ragOptions?.Value, ctx.RequestAborted);

        return Results.Ok(new
        {
            provider = chatOptions?.Provider ?? "unknown",
            model = chatOptions?.Model,

            // Load-state snapshot (used by both badge UI + GPU recommendation
            // re-evaluation). currentModelId is the loaded model's ID,
            // isWarming is true while a download/load is in flight.
            currentModelId = manager?.CurrentModelId,
            isWarming = manager?.IsWarming ?? false,

            // Context window visibility: maximum input the
            // loaded model can accept. Frontend renders this read-only next to
            // the model-name picker so the user sees what budget InputAssembler
            // / reranker truncation will use.
            maxContextLength = manager?.CurrentModel?.MaxContextLength,

            // Adjusted runtime context length (post native ceiling)
            // and configured ceiling. These let the Settings UI show "configured
            // N, using M" so operators can see when the server adjusted the
            // request (e.g. KV-cache memory exhaustion or architectural limit).
            adjustedContextLength = modelInfo?.AdjustedContextLength,
            configuredMaxContext = manager?.ConfiguredMaxContext,
            nativeMaxContext = modelInfo?.GgufMetadata?.ContextLength,

            // Last-known load failure from the LocalModelManager. Cleared
            // on successful SwitchModelAsync. Drop-stale handling is enforced
            // server-side in the manager.
            lastLoadError = manager?.LastLoadError,
            lastLoadErrorModelId = manager?.LastLoadErrorModelId,
            lastLoadErrorClass = manager?.LastLoadErrorClass,
            lastLoadErrorExceptionType = manager?.LastLoadErrorExceptionType,
            lastLoadErrorFailedCandidates = manager?.LastLoadErrorFailedCandidates,

            gpu,
            selectionDiagnostics = selection,
            environmentSummary = TryGetEnvironmentSummary(logger),

            // State-machine snapshot for the frontend's {start,stop}LocalModelPolling
            // orchestrator. State string maps to LocalModelState enum names.
            state = manager?.State.ToString() ?? LocalModelState.Uninitialized.ToString(),
            downloadFileName = manager?.DownloadFileName,
            downloadProgressPercent = manager?.DownloadProgressPercent,
            offloadGpuLayers = manager?.OffloadGpuLayers,
            offloadTotalLayers = manager?.OffloadTotalLayers,
            offloadEstimatedVramBytes = manager?.OffloadEstimatedVramBytes,
            offloadEstimatedRamBytes = manager?.OffloadEstimatedRamBytes,

            // Embedder warmup timing
            // surface. Read-only: does NOT invoke warmup or mutate state.
            embedderWarmupState = warmupState?.Status.ToString(),
            embedderWarmupElapsedMs = warmupState?.ElapsedMs,
            embedderWarmupErrorMessage = warmupState?.ErrorMessage,
            embedderConfiguredModelId = embedderOptions?.Model,
            embedderConfiguredProvider = NormalizeRequestedProvider(embedderOptions?.LocalExecutionProvider),
            embedderLastGoodModel = warmupState?.LastGoodModel,
            embedderLastGoodProvider = warmupState?.LastGoodProvider,
            embedderLastGoodElapsedMs = warmupState?.LastGoodElapsedMs,
            embedderLastGoodAtUtc = warmupState?.LastGoodAtUtc,

            // Embedder vector dimension drift: the DB stores vectors at whichever
            // dim was active during ingest; if the active embedder changes dim
            // (aka-embedding-v2 H0 vs H32), new writes fail with vec0
            // "Dimension mismatch for inserted vector".
            embedderDimensionHasDrift = drift?.HasDrift,
            embedderExistingDims = drift?.ExistingDims,
            embedderCurrentDim = drift?.CurrentDim,
            embedderDimensionMessage = drift?.Message,
        });
    }

    private static async Task<DalraDex.Mcp.Diagnostics.DriftResult?> TryBuildEmbedderDriftPayloadAsync(
        FilerRagOptions? opts,
        CancellationToken ct)
    {
        // Without options every embedderDimension field is null.
        if (opts is null) return null;

        // Only sqlite_native or sqlite_vec_cli + vec0 produce the dim-mismatch
        // class of error. Cheap path-based gate: if the DB file doesn't exist
        // we return a no-drift envelope.
        var dbPath = opts.DatabasePath;
        // A missing or unnamed DB file answers an explicit no-drift result with empty dims, unlike
        // the null from a failed read. CurrentDim is still reported.
        if (string.IsNullOrEmpty(dbPath) || !System.IO.File.Exists(dbPath))
        {
            return new DriftResult(
                HasDrift: false,
                ExistingDims: System.Array.Empty<int>(),
                CurrentDim: opts.VectorDimension,
                Message: null,
                DriftDisposition.None);
        }

        try
        {
            // Disposed asynchronously when the try exits, including when enumeration throws.
            await using var connection = new SqliteConnection($"Data Source={dbPath}");
            var dims = await EmbeddingDimDriftDetector.EnumerateExistingDimsAsync(connection, ct);
            return EmbeddingDimDriftDetector.CheckDrift(dims, opts.VectorDimension);
        }
        catch (SqliteException)
        {
            // Pre-schema-init DBs (missing chunk_embeddings table, opening-time
            // transient locks) + impossibly invalid DBs — never let diagnostics
            // itself surface an exception. Treat as no-drift; the next embed
            // call's query()/EmbeddingDimDriftDetector path still handles it.
            return null;
        }
    }

    /// <summary>
    /// Defensive query on <see cref="LocalModelManager.CurrentModel"/>.
    /// <c>GetModelInfo()</c> runs GGUF metadata reflection per call; on some Gemma GGUFs
    /// the reflection chokes (<c>llama_params_fit</c> / GGUF mmap errors) and TAKES DOWN
    /// the entire diagnostic payload, leaving every frontend panel rendering
    /// "unavailable". Isolating the call lets the rest of the payload (model state,
    /// load error, selection diagnostics) render correctly.
    /// </summary>
    internal static LMSupply.Generator.Abstractions.GeneratorModelInfo? TryGetModelInfo(
        LocalModelManager? manager,
        ILogger? logger = null)
    {
        // No loaded model answers null without logging; only a throwing GetModelInfo is logged.
        if (manager?.CurrentModel is null)
        {
            return null;
        }

        try
        {
            return manager.CurrentModel.GetModelInfo();
        }
        catch (Exception ex)
        {
            if (logger is not null)
            {
                LogModelInfoFailed(logger, ex);
            }

            return null;
        }
    }

    /// <summary>
    /// Empirical GPU-VRAM-fit / RAM-fallback / CPU-only
    /// selection breakdown surfaced in the Settings → Model panel. Defensive against
    /// library-version drift + Gemma GGUF reflection failures:
    /// the CurrentModel / GetModelInfo / Diagnostics chain can throw on incompatible
    /// builds; isolating the call lets the rest of the diagnostic payload
    /// (load-state, lastLoadError, gpu) still render.
    /// </summary>
    internal static object? TryBuildSelectionPayload(
        LocalModelManager? manager,
        ILogger? logger = null)
    {
        if (manager?.CurrentModel is null)
        {
            return null;
        }

        SelectionDiagnostics? diag;
        try
        {
            // The call can succeed with null Diagnostics; that case is handled below, not as a
            // failure.
            diag = manager.CurrentModel.GetModelInfo().Diagnostics;
        }
        catch (Exception ex)
        {
            if (logger is not null)
            {
                LogSelectionDiagnosticsFailed(logger, ex);
            }

            return null;
        }

        // A model without diagnostics answers null, not an object of empty fields.
        if (diag is null)
        {
            return null;
        }

        return new
        {
            totalVramBytes = diag.TotalVramBytes,
            freeVramBytes = diag.FreeVramBytes,
            budgetVramBytes = diag.BudgetVramBytes,
            safetyMargin = diag.SafetyMargin,
            selectionReason = diag.SelectionReason,
            envOverrideApplied = diag.EnvOverrideApplied,
        };
    }

    /// <summary>
    /// Defensive query on <see cref="LMSupply.Runtime.GpuDetector.DetectPrimaryGpu"/>.
    /// Some hosts (NAS, virtual GPU drivers, headless CUDA images) make the detector
    /// throw; without this guard the entire diagnostic payload bailed and the frontend
    /// showed "Diagnostics unavailable" instead of the model-load state.
    /// </summary>
    internal static object? TryBuildGpuPayload(
        ILogger? logger = null,
        Func<LMSupply.Runtime.GpuInfo?>? detectGpu = null)
    {
        LMSupply.Runtime.GpuInfo? gpu;
        try
        {
            // A supplied delegate replaces GpuDetector.DetectPrimaryGpu; exceptions from either
            // are caught the same way.
            gpu = (detectGpu ?? LMSupply.Runtime.GpuDetector.DetectPrimaryGpu)();
        }
        catch (Exception ex)
        {
            if (logger is not null)
            {
                LogGpuDetectionFailed(logger, ex);
            }

            return null;
        }

        // No GPU and a failed detection both answer null; only the log tells them apart.
        if (gpu is null)
        {
            return null;
        }

        // Enums go out as names, not numbers. Total memory is in MB while free and effective
        // memory are in bytes.
        return new
        {
            vendor = gpu.Vendor.ToString(),
            deviceName = gpu.DeviceName,
            totalMemoryMB = gpu.TotalMemoryMB,
            // Surface raw free bytes so client can refresh
            // hysteresis margin against the currently-loaded model's budget.
            freeMemoryBytes = gpu.FreeMemoryBytes,
            // Frontend reads `effectiveAvailableBytes` for the GPU-fit verdict.
            effectiveAvailableBytes = gpu.EffectiveAvailableBytes,
            recommendedProvider = gpu.RecommendedProvider.ToString(),
            cudaComputeCapability = gpu.CudaComputeCapability,
            directMLSupported = gpu.DirectMLSupported,
            // CoreML acceleration flag (parity with directMLSupported).
            coreMLSupported = gpu.CoreMLSupported,
        };
    }

    /// <summary>Null stays null; empty/whitespace means "machine picks automatically" to match IEmbeddingService's fallback.</summary>
    private static string? NormalizeRequestedProvider(string? raw)
        => raw is null ? null : string.IsNullOrWhiteSpace(raw) ? "Auto" : raw;

    /// <summary>
    /// Defensive query on
    /// <see cref="LMSupply.Runtime.EnvironmentDetector.GetEnvironmentSummary"/>. The
    /// summary touches docker / package-manager flags many of which can throw on
    /// constrained hosts.
    /// </summary>
    internal static string? TryGetEnvironmentSummary(ILogger? logger = null, Func<string>? getEnvironmentSummary = null)
    {
        try
        {
            // A supplied delegate replaces EnvironmentDetector.GetEnvironmentSummary; a throw from
            // either answers null.
            return (getEnvironmentSummary ?? LMSupply.Runtime.EnvironmentDetector.GetEnvironmentSummary)();
        }
        catch (Exception ex)
        {
            if (logger is not null)
            {
                LogEnvironmentSummaryFailed(logger, ex);
            }

            return null;
        }
    }
}
