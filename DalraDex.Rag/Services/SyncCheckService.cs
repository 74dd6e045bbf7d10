using DalraDex.Rag.Options;
using DalraDex.Security;
using FluxFeed.Interfaces;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace DalraDex.Rag.Services;

/// <summary>
/// Result of a sync check for a vault entry.
/// </summary>
public sealed class SyncCheckResult
{
    /// <summary>Vault entry source path.</summary>
    public required string SourcePath { get; init; }

    /// <summary>One of <c>deleted</c>, <c>changed</c>, <c>inactive_model</c>, <c>secret_flagged</c>.</summary>
    public required string Status { get; init; }
}

/// <summary>
/// Compares vault entries against disk to detect stale or deleted source files.
/// </summary>
public sealed partial class SyncCheckService
{
    private readonly IVault _vault;
    private readonly IOptions<FilerRagOptions> _options;
    private readonly EmbeddingDriftState _drift;
    private readonly ILogger<SyncCheckService> _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="SyncCheckService"/> class.
    /// </summary>
    /// <param name="vault">Vault to inspect for stale entries.</param>
    /// <param name="options">Live RAG options used to validate vector dimensions.</param>
    /// <param name="drift">Cached embedding-identity drift state.</param>
    /// <param name="logger">Logger for sync-check diagnostics.</param>
    public SyncCheckService(
        IVault vault,
        IOptions<FilerRagOptions> options,
        EmbeddingDriftState drift,
        ILogger<SyncCheckService> logger)
    {
        _vault = vault;
        _options = options;
        _drift = drift;
        _logger = logger;
    }

    /// <summary>
    /// Checks all vault entries against disk.
    /// </summary>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>Entries with non-OK status.</returns>
    public async Task<IReadOnlyList<SyncCheckResult>> CheckAllAsync(CancellationToken ct = default)
    {
        // This lists with a null stage, unlike the Active-only listing the background reindex
        // uses.
        var entries = await _vault.ListAsync(null, ct);
        var results = new List<SyncCheckResult>();
        // The dimension is read once per call, so every entry in this pass is compared against the
        // same value.
        var currentDimension = _options.Value.VectorDimension;

        // Each entry gets at most one status, and the first matching check wins: secret, deleted,
        // drift, dimension, changed. Entries passing every check add nothing to the results.
        foreach (var entry in entries)
        {
            var sourcePath = entry.SourcePath;

            // The secret check runs before the existence check, so a deleted secret-shaped file
            // still reports secret_flagged.
            if (PathDenylist.IsSecretFile(sourcePath))
            {
                LogSecretFlagged(_logger, sourcePath);
                results.Add(new SyncCheckResult { SourcePath = sourcePath, Status = "secret_flagged" });
                continue;
            }

            if (!File.Exists(sourcePath))
            {
                LogDeleted(_logger, sourcePath);
                results.Add(new SyncCheckResult { SourcePath = sourcePath, Status = "deleted" });
                continue;
            }

            // Under embedding-identity drift, vault entries memorized under a DIFFERENT
            // (pre-drift) space stay reported as inactive_model until the user re-indexes —
            // otherwise the one-shot write-forward mark silently clears them on the next
            // unchanged-file recall, undercutting the mixed-store protection. Entries already
            // confirmed written forward in THIS run, and entries written forward in a PRIOR run
            // (persisted identity now matches the current space), read as current.
            if (_drift.DriftDetected && !_drift.IsReindexed(sourcePath) && !InCurrentSpace(entry.EmbeddedIdentity))
            {
                // A missing persisted dimension is logged as 0.
                LogInactiveModel(_logger, sourcePath, entry.EmbeddedDimension ?? 0, currentDimension);
                results.Add(new SyncCheckResult { SourcePath = sourcePath, Status = "inactive_model" });
                continue;
            }

            // One model's chunks per file: a legacy entry with a persisted dimension that no
            // longer matches the current model would collide recall results with an
            // unrelated-dimension vector space.
            if (entry.EmbeddedDimension is int embeddedDimension && embeddedDimension != currentDimension)
            {
                LogInactiveModel(_logger, sourcePath, embeddedDimension, currentDimension);
                results.Add(new SyncCheckResult { SourcePath = sourcePath, Status = "inactive_model" });
                continue;
            }

            // Entries with no persisted dimension skip the dimension check and reach the timestamp
            // comparison.
            var lastWrite = File.GetLastWriteTimeUtc(sourcePath);
            var lastProcessed = entry.LastProcessedAt;

            // An entry never processed always reads as changed. A write time equal to the
            // processed time counts as current.
            if (lastProcessed is null || lastWrite > lastProcessed.Value)
            {
                LogChanged(_logger, sourcePath);
                results.Add(new SyncCheckResult { SourcePath = sourcePath, Status = "changed" });
                continue;
            }
        }

        return results;
    }

    /// <summary>True when the entry's recorded identity matches the current fingerprint and vector space.</summary>
    private bool InCurrentSpace(FluxIndex.Core.Domain.ValueObjects.EmbeddingIdentity? embedded)
    {
        // A missing identity is never in the current space. Fingerprints compare
        // case-insensitively, while revisions compare ordinally.
        if (embedded is null || !string.Equals(embedded.Fingerprint, _drift.CurrentFingerprint, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // With no observed revision, a fingerprint match alone is enough. For example,
        // fingerprints "AB" and "ab" with current revision null give true, whatever revision the
        // entry recorded.
        var current = _drift.ObservedVectorSpaceRevision;
        return string.IsNullOrEmpty(current)
            || string.Equals(embedded.VectorSpaceRevision, current, StringComparison.Ordinal);
    }

    [Microsoft.Extensions.Logging.LoggerMessage(
        Level = Microsoft.Extensions.Logging.LogLevel.Information,
        Message = "Sync check: secret-shaped source in vault — {SourcePath}")]
    private static partial void LogSecretFlagged(
        Microsoft.Extensions.Logging.ILogger logger,
        string sourcePath);

    [Microsoft.Extensions.Logging.LoggerMessage(
        Level = Microsoft.Extensions.Logging.LogLevel.Debug,
        Message = "Sync check: inactive model — {SourcePath} (embedded={EmbeddedDim}, current={CurrentDim})")]
    private static partial void LogInactiveModel(
        Microsoft.Extensions.Logging.ILogger logger,
        string sourcePath, int embeddedDim, int currentDim);

    [Microsoft.Extensions.Logging.LoggerMessage(
        Level = Microsoft.Extensions.Logging.LogLevel.Debug,
        Message = "Sync check: file deleted — {SourcePath}")]
    private static partial void LogDeleted(
        Microsoft.Extensions.Logging.ILogger logger,
        string sourcePath);

    [Microsoft.Extensions.Logging.LoggerMessage(
        Level = Microsoft.Extensions.Logging.LogLevel.Debug,
        Message = "Sync check: file changed — {SourcePath}")]
    private static partial void LogChanged(
        Microsoft.Extensions.Logging.ILogger logger,
        string sourcePath);
}
