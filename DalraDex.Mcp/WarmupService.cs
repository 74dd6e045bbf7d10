using System.Diagnostics;
using DalraDex.Mcp.Endpoints;
using DalraDex.Rag;
using DalraDex.Rag.Options;
using DalraDex.Rag.Services;
using LMSupply.Generator.Gguf;
using Microsoft.Extensions.Options;

namespace DalraDex.Mcp;

/// <summary>
/// Background service that loads an already-downloaded local LLM on startup,
/// so the model is already warm when the desktop MCP client connects.
/// </summary>
/// <remarks>
/// Uses <see cref="LocalModelManager"/> directly to eliminate the second
/// LMSupply model instance that doubled GPU memory.
/// </remarks>
public sealed partial class WarmupService : BackgroundService
{
    private readonly IServiceProvider _services;
    private readonly ILogger<WarmupService> _logger;

    public WarmupService(IServiceProvider serviceProvider, ILogger<WarmupService> logger)
    {
        _services = serviceProvider;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // GetService, not GetRequiredService: a host without a LocalModelManager has nothing local
        // to warm, so the service just ends.
        var manager = _services.GetService<LocalModelManager>();
        if (manager is null)
            return;

        var filerOptions = _services.GetRequiredService<IOptions<FilerRagOptions>>();

        // Skip warmup for remote LLM providers — no local model to load.
        var chatOptions = filerOptions.Value.Chat;
        // The comparison ignores case. A null Provider counts as remote and is logged as
        // "unknown".
        if (!string.Equals(chatOptions.Provider, "local", StringComparison.OrdinalIgnoreCase))
        {
            LogSkippingRemoteProvider(_logger, chatOptions.Provider ?? "unknown");
            return;
        }

        // The chat model id wins over Offline.Model. A whitespace-only result counts as no model.
        var modelId = chatOptions.EffectiveModelId ?? filerOptions.Value.Offline.Model;

        if (string.IsNullOrWhiteSpace(modelId))
        {
            LogNoModelConfigured(_logger);
            return;
        }

        LogWarmupStarting(_logger, modelId);

        var sw = Stopwatch.StartNew();

        // Null means no ceiling was configured. The chain build then uses the default budget,
        // while LoadIfNoneResidentAsync still receives null as is.
        var maxCtx = filerOptions.Value.Offline.MaxContextLength;
        try
        {
            // Warm the same fallback walk the chat hot path uses — resolving only
            // the configured model strands the boot on a 404 when it is not in
            // the registry, while the user's session (already running the same
            // walk) connects fine. The build budget forwards the existing local
            // context ceiling, so warm-up plans identically to the first chat.
            var warmupChain = LocalAutoModelResolver.BuildLoadChain(
                modelId,
                contextLength: maxCtx ?? LocalAutoModelResolver.DefaultBudgetContextLength);
            // Never start a multi-GB download on the user's behalf just
            // because the app booted. Keep only the entries whose weights are already
            // on disk; if that is empty, defer the whole chain to the desktop app and
            // let the user approve the download (see LocalModelDownloadGate).
            var runnable = await LocalModelDownloadGate.FilterToCachedAsync(
                warmupChain,
                LocalModelDownloadGate.OfflineProbe(manager.Lifecycle, _logger));

            if (runnable.Count == 0)
            {
                // The chain's first entry is the one described to the user for consent and named
                // in the log; this indexing relies on BuildLoadChain returning at least one entry.
                manager.SetPendingDownloadConsent(LocalModelDownloadGate.Describe(warmupChain[0]));
                LogConsentRequired(_logger, warmupChain[0]);
                return;
            }

            var loaded = await manager.LoadIfNoneResidentAsync(
                runnable,
                maxCtx,
                (id, ex) => LogWarmupFailed(_logger, id, ex),
                FilerChatOptions.EffectiveFor(modelId, chatOptions.PreferredModelFloor),
                stoppingToken);
            // Stopped before priming, so the logged time covers only the load.
            sw.Stop();

            // Null means success. A non-null value is a failure message, wrapped in an exception
            // only so it logs through LogWarmupFailed.
            if (loaded is null)
            {
                // CurrentModelId can differ from modelId because the load may have fallen back
                // along the chain.
                LogWarmupComplete(_logger, manager.CurrentModelId ?? modelId, sw.ElapsedMilliseconds);

                // The model is resident — now give the prefix cache something real
                // to attach to. Without this the desktop's first instructed turn
                // prefills on its own while the separate primer process's turn
                // arrives ~50 ms later, and they race on one GGUF context: the slot
                // checkpoint then holds a torn state and every later turn reads the
                // prefix before it closes. Replayed (not freshly measured) on
                // purpose: the value-level overrides — the per-resource-group hint
                // ceilings — stay runtime-owned instead of being persisted state
                // that is authored twice.
                var primeOutcome = await LocalPrefixPrimer.ReplayAsync(
                    manager, _services.GetService<LocalInferenceGate>(), FilerPaths.Home, _logger, stoppingToken);
                LogPrimeOutcome(_logger, primeOutcome);
            }
            else
            {
                LogWarmupFailed(_logger, modelId, new InvalidOperationException(loaded));
            }
        }
        catch (OperationCanceledException)
        {
            // Shutdown during warmup — expected.
        }
    }

    #region Log Messages

    [LoggerMessage(Level = LogLevel.Debug, Message = "No local model configured, skipping warmup.")]
    private static partial void LogNoModelConfigured(ILogger logger);
    [LoggerMessage(Level = LogLevel.Debug, Message = "Remote LLM provider ({Provider}), skipping local model warmup.")]
    private static partial void LogSkippingRemoteProvider(ILogger logger, string provider);
    [LoggerMessage(Level = LogLevel.Information, Message = "Warming up local model {ModelId}...")]
    private static partial void LogWarmupStarting(ILogger logger, string modelId);
    [LoggerMessage(Level = LogLevel.Information, Message = "Local prefix replay after warmup: {Outcome}")]
    private static partial void LogPrimeOutcome(ILogger logger, string outcome);

    [LoggerMessage(Level = LogLevel.Information, Message = "Local model warmup complete: {ModelId} ({ElapsedMs}ms)")]
    private static partial void LogWarmupComplete(ILogger logger, string modelId, long elapsedMs);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Local model warmup failed for {ModelId}")]
    private static partial void LogWarmupFailed(ILogger logger, string modelId, Exception ex);

    [LoggerMessage(Level = LogLevel.Information, Message = "Local model {ModelId} is not cached — deferring download until the user approves (DL-CONSENT).")]
    private static partial void LogConsentRequired(ILogger logger, string modelId);

    #endregion
}
