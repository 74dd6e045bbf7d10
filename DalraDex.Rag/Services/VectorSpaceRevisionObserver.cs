using FluxIndex.Core.Application.Interfaces;
using LMSupply.Embedder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace DalraDex.Rag.Services;

/// <summary>
/// Publishes the vector-space revision of the loaded embedding model, once, when the
/// model is first realized. The comparison against the index's stamped revision runs
/// off the hot path — the first search must not pay for it.
/// </summary>
public sealed partial class VectorSpaceRevisionObserver
{
    private readonly IServiceScopeFactory _scopes;
    private readonly EmbeddingDriftState _state;
    private readonly ILogger<VectorSpaceRevisionObserver> _logger;
    /// <summary>
    /// Flips from 0 to 1 on the first model load and never goes back.
    /// </summary>
    private int _observed;

    public VectorSpaceRevisionObserver(
        IServiceScopeFactory scopes,
        EmbeddingDriftState state,
        ILogger<VectorSpaceRevisionObserver> logger)
    {
        _scopes = scopes;
        _state = state;
        _logger = logger;
    }

    /// <summary>The background comparison; finished once the check has run.</summary>
    public Task? Pending { get; private set; }

    /// <summary>Called from the realization that produced the loaded model.</summary>
    public void OnModelLoaded(IEmbeddingModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        // Interlocked.Exchange lets exactly one caller past, even when realizations race. Later
        // loads, even of another model, are ignored.
        if (Interlocked.Exchange(ref _observed, 1) == 1)
        {
            return;
        }

        var revision = model.RetrievalVectorSpaceRevision;
        // A model that reports no revision observes the empty string, so the slot does
        // not stay at its constructor default: if two vector spaces have ever bound on
        // one workspace, drift still surfaces — every file in the workspace reads as
        // drift, which is loud and heals on the next index.
        _state.RecordObservedVectorSpaceRevision(revision);
        // With no revision there is nothing to compare, so Pending stays null.
        if (string.IsNullOrEmpty(revision))
        {
            LogNoRevision(_logger, model.ModelId);
            return;
        }

        // Task.Run keeps the comparison off the caller's thread. CompareAsync catches everything,
        // so Pending never faults.
        Pending = Task.Run(() => CompareAsync(revision, model.ModelId));
    }

    private async Task CompareAsync(string revision, string modelId)
    {
        try
        {
            // The detector comes from its own scope, disposed when the comparison finishes.
            using var scope = _scopes.CreateScope();
            var detector = scope.ServiceProvider.GetRequiredService<EmbeddingIdentityDetector>();
            await detector.ObserveVectorSpaceRevisionAsync(revision);
        }
        catch (Exception ex)
        {
            LogCompareFailed(_logger, modelId, ex);
        }
    }

    [LoggerMessage(
        Level = LogLevel.Information,
        Message = "Embedding model {Model} reports no vector-space revision — no vector-space drift can be detected for it.")]
    private static partial void LogNoRevision(ILogger logger, string model);

    [LoggerMessage(
        Level = LogLevel.Warning,
        Message = "Vector-space revision of {Model} could not be compared with the index — the next start compares again.")]
    private static partial void LogCompareFailed(ILogger logger, string model, Exception ex);
}

/// <summary>
/// Hands the loaded index's embedding identity to the vector store once, so every
/// query column keeps naming the vector space it embeds with. It must not be handed
/// per request: a service holding its own store honors that first, and the write path
/// then writes its drift columns under its own identity.
/// </summary>
internal sealed class VectorStoreIdentityBinder : IHostedService
{
    private readonly IServiceProvider sp;
    public VectorStoreIdentityBinder(IServiceProvider sp) { this.sp = sp; }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // With no embedding service registered there is nothing to bind, and startup continues.
        var embedding = sp.GetService<IEmbeddingService>();
        if (embedding is null)
        {
            return Task.CompletedTask;
        }
        // The store is resolved in a scope that ends with this method. A missing store is skipped.
        using var scope = sp.CreateScope();
        var store = scope.ServiceProvider.GetService<IVectorStore>();
        store?.BindIdentity(embedding.GetIdentity());
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
