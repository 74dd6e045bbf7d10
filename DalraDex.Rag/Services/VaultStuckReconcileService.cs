using FileFlux.Core;
using FluxFeed.Domain.Entities;
using FluxFeed.Domain.Enums;
using FluxFeed.Domain.Exceptions;
using FluxFeed.Interfaces;
using DalraDex.Rag.Options;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace DalraDex.Rag.Services;

/// <summary>
/// Keeps vault entries from being shown as processing indefinitely.
///
/// A host crash or deploy mid-processing leaves an entry orphaned at `Refined`. Two mechanisms:
/// 1. Startup: once per host lifetime, before entering the loop, mark ALL Refined entries stale.
///    Reconciliation at startup is unconditional.
/// 2. Ongoing: a PeriodicTimer scan (every 5 min) marks entries that have been Refined longer than
///    VaultRag:VaultStuckThresholdMinutes as stale.
///
/// Both mark via <see cref="VaultEntry.MarkStale"/> and persist the entry's metadata.
/// </summary>
public sealed partial class VaultStuckReconcileService : BackgroundService
{
    /// <summary>
    /// PeriodicTimer's first tick comes one interval after the loop starts, so the startup pass
    /// covers the first five minutes.
    /// </summary>
    internal static readonly TimeSpan PollInterval = TimeSpan.FromMinutes(5);

    private readonly IServiceProvider _serviceProvider;
    private readonly IOptions<FilerRagOptions> _options;
    private readonly ILogger<VaultStuckReconcileService> _logger;

    public VaultStuckReconcileService(
        IServiceProvider serviceProvider,
        IOptions<FilerRagOptions> options,
        ILogger<VaultStuckReconcileService> logger)
    {
        _serviceProvider = serviceProvider;
        _options = options;
        _logger = logger;
    }

    /// <summary>
    /// Order is orphan reconciliation, then keyword repair, then the periodic scan. Each startup
    /// step has its own catch, so one failing does not skip the next.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Startup reconciliation. Failures are logged, not fatal — the host must still come up.
        try
        {
            int reconciled = await ReconcileOrphansAsync(stoppingToken).ConfigureAwait(false);
            if (reconciled > 0)
            {
                LogOrphansReconciled(reconciled);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            LogReconcileFailed(ex);
        }

        // After orphan reconciliation, before the steady-state loop.
        // Failures are logged, not fatal — the host must still come up.
        try
        {
            await RepairKeywordIndexIfDriftedAsync(stoppingToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            LogKeywordRepairFailed(ex);
        }

        using var timer = new PeriodicTimer(PollInterval);
        try
        {
            // A failed scan is logged and the loop waits for the next tick. Only cancellation
            // leaves the loop, and the outer catch ends the service quietly.
            while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false))
            {
                try
                {
                    int changed = await ScanOnceAsync(stoppingToken).ConfigureAwait(false);
                    if (changed > 0)
                    {
                        LogStuckFlagged(changed);
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    LogScanFailed(ex);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>Startup: mark every entry left at Refined stale.</summary>
    public async Task<int> ReconcileOrphansAsync(CancellationToken ct = default)
    {
        // IVault and the bus come from a fresh scope for each pass, released when the pass ends.
        using var scope = _serviceProvider.CreateScope();
        var vault = scope.ServiceProvider.GetRequiredService<IVault>();
        var changeBus = scope.ServiceProvider.GetRequiredService<VaultChangeBus>();

        // No age threshold at startup.
        var refined = await vault.ListAsync(ProcessingStage.Refined, ct).ConfigureAwait(false);
        // With nothing at Refined there are no writes and no event.
        if (refined.Count == 0)
        {
            return 0;
        }

        // Marked regardless of age, since at startup every Refined entry is taken as left over
        // from an earlier host lifetime.
        foreach (var entry in refined)
        {
            entry.MarkStale();
            entry.SaveMetadata();
        }

        // One event with no path covers the whole batch. It goes out only after every entry has
        // been saved.
        changeBus.Publish(new VaultChangeEvent("stuck_reconciled", Path: null));

        return refined.Count;
    }

    /// <summary>
    /// Startup self-check: audit the vault's keyword and vector index legs and
    /// rebuild the keyword leg from the vector leg when entries hold different id sets.
    /// Returns null when the audit shows no drift.
    /// </summary>
    public async Task<KeywordIndexRepairResult?> RepairKeywordIndexIfDriftedAsync(CancellationToken ct = default)
    {
        using var scope = _serviceProvider.CreateScope();
        var vault = scope.ServiceProvider.GetRequiredService<IVault>();
        var changeBus = scope.ServiceProvider.GetRequiredService<VaultChangeBus>();

        var audit = await vault.AuditIndexAsync(ct).ConfigureAwait(false);
        // With no mismatch there is no repair and no event, and the caller gets null.
        if (audit.MismatchedEntryCount == 0)
        {
            return null;
        }

        LogKeywordDriftFound(audit.MismatchedEntryCount, audit.KeywordRowCount, audit.VectorRowCount);

        KeywordIndexRepairResult result;
        try
        {
            result = await vault.RepairKeywordIndexAsync(ct).ConfigureAwait(false);
        }
        catch (KeywordIndexRepairException ex)
        {
            // Partial success: log the scoreboard, publish the change signal, then let the fault surface.
            LogKeywordRepaired(ex.Result.EntriesRepaired, ex.Result.EntriesChecked,
                ex.Result.KeywordRowsWritten, ex.Result.KeywordRowsRemoved);
            // Rows may already have changed, so listeners hear of it before the failure reaches
            // the startup catch in ExecuteAsync.
            changeBus.Publish(new VaultChangeEvent("keyword_index_repaired", Path: null));
            // throw; keeps the original stack for LogKeywordRepairFailed.
            throw;
        }

        LogKeywordRepaired(result.EntriesRepaired, result.EntriesChecked,
            result.KeywordRowsWritten, result.KeywordRowsRemoved);
        changeBus.Publish(new VaultChangeEvent("keyword_index_repaired", Path: null));
        return result;
    }

    /// <summary>One detection pass. Exposed for direct testing; <see cref="ExecuteAsync"/> polls it.</summary>
    public async Task<int> ScanOnceAsync(CancellationToken ct = default)
    {
        using var scope = _serviceProvider.CreateScope();
        var vault = scope.ServiceProvider.GetRequiredService<IVault>();
        var changeBus = scope.ServiceProvider.GetRequiredService<VaultChangeBus>();

        var refined = await vault.ListAsync(ProcessingStage.Refined, ct).ConfigureAwait(false);
        if (refined.Count == 0)
        {
            return 0;
        }

        // Read in minutes. An entry counts as stuck only once its age, measured from
        // LastProcessedAt or else CreatedAt, exceeds this.
        var threshold = TimeSpan.FromMinutes(_options.Value.VaultStuckThresholdMinutes);
        var stuck = VaultStuckDetector.FindStuck(refined, threshold, DateTimeOffset.UtcNow);
        if (stuck.Count == 0)
        {
            return 0;
        }

        foreach (var entry in stuck)
        {
            entry.MarkStale();
            entry.SaveMetadata();
        }

        changeBus.Publish(new VaultChangeEvent("stuck_reconciled", Path: null));
        // The count of entries flagged. Refined entries still within the threshold are left
        // untouched.
        return stuck.Count;
    }

    [LoggerMessage(Level = LogLevel.Warning,
        Message = "VAULT-STUCK-1: reconciled {Count} vault entry(ies) orphaned at Refined from a previous host lifetime")]
    private partial void LogOrphansReconciled(int count);

    [LoggerMessage(Level = LogLevel.Error,
        Message = "VAULT-STUCK-1: startup orphan reconciliation failed")]
    private partial void LogReconcileFailed(Exception ex);

    [LoggerMessage(Level = LogLevel.Warning,
        Message = "VAULT-STUCK-1: flagged {Count} vault entry(ies) stuck at Refined past the threshold")]
    private partial void LogStuckFlagged(int count);

    [LoggerMessage(Level = LogLevel.Error,
        Message = "VAULT-STUCK-1: stuck-detection scan failed")]
    private partial void LogScanFailed(Exception ex);

    [LoggerMessage(Level = LogLevel.Warning,
        Message = "VAULT-KEYWORD-REPAIR: {Mismatched} vault entry(ies) hold different keyword and vector id sets ({KeywordRows} keyword rows vs {VectorRows} vector rows) — rebuilding the keyword leg from the vector leg")]
    private partial void LogKeywordDriftFound(int mismatched, int? keywordRows, int? vectorRows);

    [LoggerMessage(Level = LogLevel.Information,
        Message = "VAULT-KEYWORD-REPAIR: repaired {Repaired} of {Total} entry(ies) — {Written} keyword row(s) written, {Removed} removed")]
    private partial void LogKeywordRepaired(int repaired, int total, int written, int removed);

    [LoggerMessage(Level = LogLevel.Error,
        Message = "VAULT-KEYWORD-REPAIR: startup keyword-leg repair failed")]
    private partial void LogKeywordRepairFailed(Exception ex);
}
