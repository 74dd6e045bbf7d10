using DalraDex.Rag.Options;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace DalraDex.Mcp.Diagnostics;

/// <summary>
/// Startup gate: opens the vault's SQLite file, enumerates every
/// <c>chunk_embeddings_*</c> table, and compares dimensions against the
/// configured embedder dim. A recoverable disagreement is a signal — logged at
/// <see cref="LogLevel.Warning"/> — and the host starts:
/// <see cref="DocumentSourcing.EmbedderDimRecoveryHostedService"/> rebuilds the embedding
/// tables in the background. Any other disagreement (multi-dim mix or an unset
/// dimension) throws <see cref="InvalidOperationException"/>, which stops the host
/// before the MCP endpoint binds.
/// </summary>
public sealed partial class EmbeddingDimDriftHostedService : IHostedService
{
    private ILogger<EmbeddingDimDriftHostedService> logger;
    private readonly FilerRagOptions _opts;

    public EmbeddingDimDriftHostedService(
        IOptions<FilerRagOptions> ragOptions,
        ILogger<EmbeddingDimDriftHostedService> logger)
    {
        this.logger = logger;
        _opts = ragOptions.Value;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // With no vault file there is nothing to compare, so the check is skipped and the host
        // starts normally.
        if (string.IsNullOrEmpty(_opts.DatabasePath) || !System.IO.File.Exists(_opts.DatabasePath))
        {
            LogNoVault(logger, _opts.DatabasePath ?? "(unset)");
            return;
        }

        int[] existingDims;
        try
        {
            // The connection is disposed when the try block exits. No handle is kept for the rest
            // of the host's lifetime.
            using var connection = new SqliteConnection(
                $"Data Source={_opts.DatabasePath}");
            existingDims = await EmbeddingDimDriftDetector
                .EnumerateExistingDimsAsync(connection, cancellationToken);
        }
        catch (SqliteException ex)
        {
            // Don't try to recover here; defer to the startup corruption handler
            // and log so the operator understands why detection didn't fire at this gate.
            LogEnumerateFailed(logger, _opts.DatabasePath, ex);
            // Returning instead of rethrowing lets the host keep starting when the tables cannot
            // be read.
            return;
        }

        // Every existing table dimension is checked against the configured VectorDimension.
        var disagreement = EmbeddingDimDriftDetector.CheckDrift(existingDims, _opts.VectorDimension);
        if (!disagreement.HasDrift)
        {
            LogCheckClean(logger, disagreement.CurrentDim, disagreement.ExistingDims.Count);
            return;
        }

        // Recoverable drift returns without throwing, so startup continues and the rebuild happens
        // in the background.
        if (disagreement.Disposition == DriftDisposition.Recoverable)
        {
            // Single non-current dim: re-indexable in place. The host starts and
            // EmbedderDimRecoveryHostedService performs the re-embed pass.
            // A plain Warning is right here, not Critical — the boot is succeeding.
            LogDriftRecoverable(logger, disagreement.Message);
            return;
        }

        // The Critical entry is written before the throw, so the drift message is logged even if
        // the exception is reported elsewhere.
        LogDriftDetected(logger, disagreement.Message);

        // We do not stop the application ourselves; throwing lets the host drive the shutdown.
        throw new InvalidOperationException(disagreement.Message);
    }

    /// <summary>
    /// Nothing is held after StartAsync completes, so stopping has nothing to release.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>
    /// These LoggerMessage methods are source-generated, which is why the class is partial.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Information, Message = "Embedder dim drift check: no vault file at {DatabasePath}; skipping.")]
    private static partial void LogNoVault(ILogger logger, string databasePath);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Embedder dim drift check could not enumerate tables at {DatabasePath}; deferring to startup corruption handler.")]
    private static partial void LogEnumerateFailed(ILogger logger, string databasePath, System.Exception ex);

    [LoggerMessage(Level = LogLevel.Information, Message = "Embedder dim drift check clean: current={CurrentDim}, existing-tables={TableCount}.")]
    private static partial void LogCheckClean(ILogger logger, int currentDim, int tableCount);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Embedder dimension changed and is recoverable; host starts and re-indexing takes over. {Message}")]
    private static partial void LogDriftRecoverable(ILogger logger, string? message);

    [LoggerMessage(Level = LogLevel.Critical, Message = "Embedder dim drift detected. Host refuses to start. {Message}")]
    private static partial void LogDriftDetected(ILogger logger, string? message);
}
