/*
 * Waits a fixed delay after the host starts, then makes one cleanup pass and never repeats it. The
 * pass resolves SyncCheckService and FilerVaultService from a fresh scope and asks the sync check
 * for every result. It keeps those with status "deleted" or "secret_flagged" and unmemorizes each
 * one's source path, counting successes and failures. A failure on one entry is logged and
 * skipped. Cancellation ends the pass quietly, and any other exception is logged as a warning.
 */
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace DalraDex.Rag.Services;

/// <summary>
/// Background service that removes orphaned drawer entries
/// (deleted files, files the denylist refuses) from the RAG index shortly after startup.
/// </summary>
public sealed partial class OrphanCleanupService : BackgroundService
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<OrphanCleanupService> _logger;
    /// <summary>
    /// Seconds to wait before the single pass; ExecuteAsync runs the pass once.
    /// </summary>
    private const int StartupDelaySeconds = 10;

    public OrphanCleanupService(
        IServiceProvider serviceProvider,
        ILogger<OrphanCleanupService> logger)
    {
        _serviceProvider = serviceProvider;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Cancellation during the delay throws here, outside RunOnceAsync's try, so it leaves
        // ExecuteAsync instead of being swallowed.
        await Task.Delay(TimeSpan.FromSeconds(StartupDelaySeconds), stoppingToken);
        await RunOnceAsync(stoppingToken);
    }

    /// <summary>
    /// Makes one pass and does not throw: cancellation is swallowed and other exceptions are
    /// logged.
    /// </summary>
    internal async Task RunOnceAsync(CancellationToken stoppingToken)
    {
        try
        {
            // The scope and the services resolved from it are disposed when the try block ends.
            using var scope = _serviceProvider.CreateScope();
            var syncCheck = scope.ServiceProvider.GetRequiredService<SyncCheckService>();
            var vaultService = scope.ServiceProvider.GetRequiredService<FilerVaultService>();

            var results = await syncCheck.CheckAllAsync(stoppingToken);
            // Only these two statuses are removed; every other status is left in the index. For
            // example, results with 3 deleted, 2 secret_flagged and 1 other give 5 orphans and a
            // refusedCount of 2.
            var orphans = results.Where(r =>
                r.Status is "deleted" or "secret_flagged").ToList();
            var refusedCount = orphans.Count(r => r.Status == "secret_flagged");

            if (refusedCount > 0)
            {
                LogRefusedEntriesRemoved(_logger, refusedCount);
            }

            if (orphans.Count == 0)
            {
                LogNothingToClean(_logger);
                return;
            }

            LogStarting(_logger, orphans.Count);

            var succeeded = 0;
            var failed = 0;

            foreach (var orphan in orphans)
            {
                // Checked before each entry, so a shutdown stops between removals; the exception
                // reaches the outer catch and LogComplete is skipped.
                stoppingToken.ThrowIfCancellationRequested();

                try
                {
                    var removed = await vaultService.UnmemorizeFileAsync(
                        orphan.SourcePath, stoppingToken);

                    // A false return counts as a failure and is logged with a fixed reason, since
                    // no exception carries one.
                    if (removed)
                    {
                        succeeded++;
                    }
                    else
                    {
                        failed++;
                        LogFailed(_logger, orphan.SourcePath, orphan.Status,
                            "UnmemorizeFileAsync returned false");
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Because of the filter, cancellation escapes to the outer catch, while any
                    // other error from one entry is counted and the loop moves on.
                    failed++;
                    LogFailed(_logger, orphan.SourcePath, orphan.Status, ex.Message);
                }
            }

            // When the loop finishes, succeeded plus failed equals orphans.Count.
            LogComplete(_logger, succeeded, failed);
        }
        catch (OperationCanceledException)
        {
            // Shutdown — expected
        }
        catch (Exception ex)
        {
            // Catches failures outside the loop, such as service resolution or CheckAllAsync, and
            // the task then completes normally.
            LogError(_logger, ex);
        }
    }

    [LoggerMessage(Level = LogLevel.Information, Message = "Orphan cleanup: {Count} index entries are files the denylist refuses — removing them from the index (the files are not touched)")]
    private static partial void LogRefusedEntriesRemoved(ILogger logger, int count);

    [LoggerMessage(Level = LogLevel.Debug, Message = "Orphan cleanup: nothing to clean")]
    private static partial void LogNothingToClean(ILogger logger);

    [LoggerMessage(Level = LogLevel.Information, Message = "Orphan cleanup: starting — {Count} entries to remove (deleted or refused; inactive_model is user-triggered)")]
    private static partial void LogStarting(ILogger logger, int count);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Orphan cleanup: failed to remove {SourcePath} (status={Status}) — {Error}")]
    private static partial void LogFailed(ILogger logger, string sourcePath, string status, string error);

    [LoggerMessage(Level = LogLevel.Information, Message = "Orphan cleanup complete: {Succeeded} removed, {Failed} failed")]
    private static partial void LogComplete(ILogger logger, int succeeded, int failed);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Orphan cleanup failed unexpectedly — skipping (non-fatal)")]
    private static partial void LogError(ILogger logger, Exception ex);
}
