using DalraDex.Rag.Options;
using FluxFeed.Domain.Enums;
using FluxFeed.Interfaces;
using FluxIndex.Core.Application.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace DalraDex.Rag.Services;

/// <summary>
/// Runs once after service startup to detect partially failed memorize jobs.
/// An embedded entry whose dimension matches the configured one is stale when it has
/// no vectors or no chunks; an entry without a recorded dimension is stale as well.
/// If the vector table fails its health check, every embedded entry is marked stale.
/// Any failure during the check is swallowed and logged as a <c>Warning</c>.
/// </summary>
public sealed partial class IntegrityCheckService : IHostedService
{
    private readonly IServiceProvider _serviceProvider;
    private readonly IOptions<FilerRagOptions> _options;
    private readonly ILogger<IntegrityCheckService> _logger;

    public IntegrityCheckService(
        IServiceProvider serviceProvider,
        IOptions<FilerRagOptions> options,
        ILogger<IntegrityCheckService> logger)
    {
        _serviceProvider = serviceProvider;
        _options = options;
        _logger = logger;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Vault and vector store are resolved from a scope of their own. The scope is disposed
            // when StartAsync returns, on every path.
            using var scope = _serviceProvider.CreateScope();
            var vault = scope.ServiceProvider.GetRequiredService<IVault>();
            var vectorStore = scope.ServiceProvider.GetRequiredService<IVectorStore>();

            // Health probe: if the vec0 table cannot be verified, mark all embedded
            // entries stale so they are re-indexed.
            var vecHealthy = await vectorStore.VerifyHealthAsync(cancellationToken);
            if (!vecHealthy)
            {
                // After a failed probe, every embedded entry is marked stale, whatever its
                // recorded dimension.
                var memorized = await vault.ListAsync(ProcessingStage.Embedded, cancellationToken);
                foreach (var m in memorized)
                {
                    m.MarkStale();
                    m.SaveMetadata();
                }
                LogVecRecovered(_logger, memorized.Count);
                // This returns before the per-entry checks, which would otherwise query the
                // unverified table.
                return;
            }

            var entries = await vault.ListAsync(ProcessingStage.Embedded, cancellationToken);
            if (entries.Count == 0)
            {
                LogNoEntries(_logger);
                return;
            }

            var currentDimension = _options.Value.VectorDimension;
            var staleCount = 0;

            foreach (var entry in entries)
            {
                var isStale = false;
                if (entry.EmbeddedDimension.HasValue)
                {
                    // An entry embedded at another dimension is skipped here: it is neither probed
                    // nor marked stale, though it still counts toward the memorized total.
                    if (entry.EmbeddedDimension.Value != currentDimension) continue;
                }

                // With no recorded dimension, an entry cannot be matched to the current vector
                // space, so it is stale without any vector-store probe.
                if (isStale || !entry.EmbeddedDimension.HasValue)
                {
                    isStale = true;
                }

                var docHash = entry.FilepathHash;
                if (!isStale)
                {
                    // The vector store is probed only for same-dimension entries not already
                    // stale, so there is one lookup per such entry.
                    var hasVectors = await vectorStore.HasVectorsForDocumentAsync(docHash, cancellationToken);
                    if (!hasVectors)
                    {
                        isStale = true;
                    }
                }

                // Vectors that exist alongside a zero chunk count still make the entry stale.
                if (!isStale && entry.ChunkCount == 0)
                {
                    isStale = true;
                }

                if (isStale)
                {
                    // Each entry is saved as soon as it is marked. A failure partway through
                    // leaves earlier entries stale on disk, and the catch below logs it.
                    entry.MarkStale();
                    entry.SaveMetadata();
                    staleCount++;
                }
            }

            LogComplete(_logger, entries.Count, staleCount);
        }
        catch (Exception ex)
        {
            // Non-fatal: log and continue. Never stop startup.
            LogFailed(_logger, ex);
        }
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    [LoggerMessage(Level = LogLevel.Information, Message = "Integrity check: no memorized entries to verify")]
    private static partial void LogNoEntries(ILogger logger);

    [LoggerMessage(Level = LogLevel.Information, Message = "Integrity check complete: {Memorized} memorized, {Stale} stale")]
    private static partial void LogComplete(ILogger logger, int memorized, int stale);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Integrity check failed — skipping (non-fatal)")]
    private static partial void LogFailed(ILogger logger, Exception ex);

    [LoggerMessage(Level = LogLevel.Warning, Message = "vec0 table recovered from corruption. {Count} entries marked stale for re-indexing")]
    private static partial void LogVecRecovered(ILogger logger, int count);
}
