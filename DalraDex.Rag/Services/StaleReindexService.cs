using FluxFeed.Domain.Enums;
using FluxFeed.Interfaces;
using Microsoft.Extensions.DependencyInjection;

namespace DalraDex.Rag.Services;

/// <summary>
/// Background service that automatically re-memorizes stale vault entries.
/// Runs on startup after a delay to let the embedding model load.
/// </summary>
public sealed partial class StaleReindexService : Microsoft.Extensions.Hosting.BackgroundService
{
    private static readonly TimeSpan DefaultStartupDelay = TimeSpan.FromSeconds(5);

    private readonly IServiceProvider serviceProvider;
    private readonly Microsoft.Extensions.Logging.ILogger<StaleReindexService> logger;
    private readonly TimeSpan _startupDelay;

    /// <summary>Initializes a service that waits the default startup delay before scanning the vault.</summary>
    /// <param name="serviceProvider">Scope factory for resolving vault and service dependencies.</param>
    /// <param name="logger">Logger for scan progress and failures.</param>
    public StaleReindexService(
        IServiceProvider serviceProvider,
        Microsoft.Extensions.Logging.ILogger<StaleReindexService> logger)
        : this(serviceProvider, logger, DefaultStartupDelay)
    {
    }

    /// <summary>Initializes a service with an explicit startup delay before scanning the vault.</summary>
    /// <param name="serviceProvider">Scope factory for resolving vault and service dependencies.</param>
    /// <param name="logger">Logger for scan progress and failures.</param>
    /// <param name="startupDelay">Delay before the first scan; lets startup work settle first.</param>
    internal StaleReindexService(
        IServiceProvider serviceProvider,
        Microsoft.Extensions.Logging.ILogger<StaleReindexService> logger,
        TimeSpan startupDelay)
    {
        this.serviceProvider = serviceProvider;
        this.logger = logger;
        _startupDelay = startupDelay;
    }

    /// <summary>
    /// Background loop that waits the startup delay, defers to any active embedding-identity
    /// drift, then re-memorizes every Active vault entry sitting in a stale sync state.
    /// Per-entry failures are logged and skipped; the service ends after one pass.
    /// </summary>
    /// <param name="stoppingToken">Host cancellation; aborts the pass between entries.</param>
    protected override async System.Threading.Tasks.Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Wait for server to be ready
        await Task.Delay(_startupDelay, stoppingToken);

        try
        {
            using var scope = serviceProvider.CreateScope();
            // Under embedding-identity drift the user drives re-index via the banner; an
            // automatic background memorize loop re-runs the same vector-level doomed work the
            // dimension guards would refuse anyway.
            var driftState = scope.ServiceProvider.GetRequiredService<EmbeddingDriftState>();
            if (driftState.DriftDetected)
            {
                LogSkippedDueToDrift(logger);
                return;
            }

            var vault = scope.ServiceProvider.GetRequiredService<IVault>();
            var vaultService = scope.ServiceProvider.GetRequiredService<FilerVaultService>();

            var staleEntries = await vault.ListAsync(ProcessingStage.Active, stoppingToken);
            var activeStale = staleEntries.Where(e => e.SyncStatus == SyncStatus.Stale).ToList();

            if (activeStale.Count == 0)
            {
                LogNoStaleEntries(logger);
                return;
            }

            LogStarting(logger, activeStale.Count);

            int succeeded = 0, failed = 0;
            foreach (var entry in activeStale)
            {
                stoppingToken.ThrowIfCancellationRequested();

                var sourcePath = entry.SourcePath;
                if (!File.Exists(sourcePath))
                {
                    LogSkipped(logger, sourcePath);
                    continue;
                }

                try
                {
                    var result = await vaultService.MemorizeFileAsync(sourcePath, stoppingToken);
                    if (result.Success)
                    {
                        succeeded++;
                        LogProgress(logger, succeeded + failed, activeStale.Count, sourcePath);
                    }
                    else
                    {
                        failed++;
                        LogFailed(logger, sourcePath, result.Error ?? "unknown");
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    failed++;
                    LogFailed(logger, sourcePath, ex.Message);
                }
            }

            LogComplete(logger, succeeded, failed);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            LogError(logger, ex);
        }
    }

    [Microsoft.Extensions.Logging.LoggerMessage(
        Level = Microsoft.Extensions.Logging.LogLevel.Information,
        Message = "Stale reindex: skipped — embedding identity drift is active; user drives re-index via the banner")]
    private static partial void LogSkippedDueToDrift(Microsoft.Extensions.Logging.ILogger logger);

    [Microsoft.Extensions.Logging.LoggerMessage(
        Level = Microsoft.Extensions.Logging.LogLevel.Debug,
        Message = "Stale reindex: no stale entries found")]
    private static partial void LogNoStaleEntries(Microsoft.Extensions.Logging.ILogger logger);

    [Microsoft.Extensions.Logging.LoggerMessage(
        Level = Microsoft.Extensions.Logging.LogLevel.Information,
        Message = "Stale reindex: starting — {Count} entries to re-memorize")]
    private static partial void LogStarting(Microsoft.Extensions.Logging.ILogger logger, int count);

    [Microsoft.Extensions.Logging.LoggerMessage(
        Level = Microsoft.Extensions.Logging.LogLevel.Debug,
        Message = "Stale reindex: {Processed}/{Total} — re-memorized {Path}")]
    private static partial void LogProgress(Microsoft.Extensions.Logging.ILogger logger, int processed, int total, string path);

    [Microsoft.Extensions.Logging.LoggerMessage(
        Level = Microsoft.Extensions.Logging.LogLevel.Debug,
        Message = "Stale reindex: skipped {Path} (source file not found)")]
    private static partial void LogSkipped(Microsoft.Extensions.Logging.ILogger logger, string path);

    [Microsoft.Extensions.Logging.LoggerMessage(
        Level = Microsoft.Extensions.Logging.LogLevel.Warning,
        Message = "Stale reindex: failed {Path} — {Error}")]
    private static partial void LogFailed(Microsoft.Extensions.Logging.ILogger logger, string path, string error);

    [Microsoft.Extensions.Logging.LoggerMessage(
        Level = Microsoft.Extensions.Logging.LogLevel.Information,
        Message = "Stale reindex complete: {Succeeded} succeeded, {Failed} failed")]
    private static partial void LogComplete(Microsoft.Extensions.Logging.ILogger logger, int succeeded, int failed);

    [Microsoft.Extensions.Logging.LoggerMessage(
        Level = Microsoft.Extensions.Logging.LogLevel.Warning,
        Message = "Stale reindex failed — skipping (non-fatal)")]
    private static partial void LogError(Microsoft.Extensions.Logging.ILogger logger, Exception ex);
}
