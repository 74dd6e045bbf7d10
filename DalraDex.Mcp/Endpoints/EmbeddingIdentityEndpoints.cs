using DalraDex.Rag.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace DalraDex.Mcp.Endpoints;

/// <summary>
/// Drift notice + explicit commit endpoint.
///
/// Surfaces the EmbeddingIdentityDetector outcome to the UI and gives the user
/// an explicit, opt-in step after handling drifted files via SyncCheckService:
/// "commit" asks the detector to record the current engine identity, passing
/// the number of files still awaiting re-index.
///
/// Blocking count: only "inactive_model" sync-check items count. "deleted"
/// items (file gone, vector orphaned) never block.
/// </summary>
public static class EmbeddingIdentityEndpoints
{
    /// <summary>
    /// Sync-check counts: <c>inactive_model</c> is the drifted set awaiting
    /// re-index (the commit blocker); <c>deleted</c> is the set whose source
    /// files were removed from disk.
    /// </summary>
    public sealed record SyncCounts(int ReindexNeededCount, int MissingSourceCount);

    /// <summary>
    /// The last three fields default to null so BuildStatus can leave them out; the GET handler
    /// fills two of them with a with-expression.
    /// </summary>
    public sealed record EmbeddingIdentityStatus(
        bool DriftDetected,
        string? DriftReason,
        string CurrentModel,
        int CurrentDimension,
        int ReindexNeededCount,
        int MissingSourceCount,
        string? VectorSpaceRevision = null,
        int? VectorsOutsideSpace = null,
        string? EmbeddingProvider = null);

    public static void MapEmbeddingIdentityEndpoints(this WebApplication app)
    {
        // Recorded/current identity plus sync counts, the number of vectors
        // outside the loaded vector space and the embedding provider.
        app.MapGet("/api/embedding-identity", async (
            EmbeddingDriftState state,
            IServiceScopeFactory scopes,
            CancellationToken ct) =>
        {
            // Counts come from their own scope, created and disposed before the detector's scope.
            var counts = await ResolveSyncCountsAsync(scopes, ct);

            // Count needs a scope for the scoped detector. A count failure
            // propagates -- no silent fallback.
            using var scope = scopes.CreateScope();
            var detector = scope.ServiceProvider.GetRequiredService<EmbeddingIdentityDetector>();
            // Runs after the counts; if this throws, the request fails and the counts are
            // discarded.
            var outside = await detector.CountOutsideLoadedSpaceAsync(ct);

            // GetService (not GetRequiredService): tolerate the service's
            // absence so the field degrades to null instead of failing the
            // whole response.
            var embeddingService = scope.ServiceProvider.GetService<FluxIndex.Core.Application.Interfaces.IEmbeddingService>();

            // The with-expression copies BuildStatus's result and sets the two fields BuildStatus
            // leaves null.
            var status = BuildStatus(state, counts) with
            {
                EmbeddingProvider = embeddingService?.GetIdentity().Provider,
                VectorsOutsideSpace = outside
            };

            return Results.Ok(status);
        });

        // Explicit "commit the switch" action. Always answers 200 with the
        // detector's outcome and the blocking count.
        app.MapPost("/api/embedding-identity/commit", async (
            IServiceScopeFactory scopes,
            CancellationToken ct) =>
        {
            using var scope = scopes.CreateScope();
            var detector = scope.ServiceProvider.GetRequiredService<EmbeddingIdentityDetector>();
            // The counts use a separate scope from the detector's, even though the detector scope
            // is already open.
            var counts = await ResolveSyncCountsAsync(scopes, ct);
            // With 3 inactive_model and 5 deleted items, blocking is 3.
            var blocking = ComputeBlocking(counts);

            var committed = await detector.CommitIfResolvedAsync(blocking, ct);

            return Results.Ok(new { committed, blocking });
        });
    }

    // Blocking-set computation: keyed on "inactive_model" ONLY — the re-embed
    // set. Items whose source is missing never block.
    public static int ComputeBlocking(SyncCounts counts) => counts.ReindexNeededCount;

    /// <summary>
    /// The DriftReason strings are wire values the UI matches on. Any reason not listed maps to
    /// null.
    /// </summary>
    public static EmbeddingIdentityStatus BuildStatus(EmbeddingDriftState state, SyncCounts counts) =>
        new(
            DriftDetected: state.DriftDetected,
            DriftReason: state.DriftReason switch
            {
                EmbeddingDriftReason.FingerprintTupleChanged => "fingerprint",
                EmbeddingDriftReason.VectorSpaceRevision => "vector-space-revision",
                _ => null
            },
            CurrentModel: state.CurrentModel,
            CurrentDimension: state.CurrentDimension,
            ReindexNeededCount: counts.ReindexNeededCount,
            MissingSourceCount: counts.MissingSourceCount,
            VectorSpaceRevision: state.ObservedVectorSpaceRevision);

    /// <summary>
    /// Resolves current sync-check counts by kind through a fresh scope:
    /// <c>inactive_model</c> items need re-indexing (the commit blocker);
    /// <c>deleted</c> items were removed from disk. Shared by
    /// <see cref="MapEmbeddingIdentityEndpoints"/>' status and commit handlers.
    /// </summary>
    public static async Task<SyncCounts> ResolveSyncCountsAsync(
        IServiceScopeFactory scopes, CancellationToken ct)
    {
        using var scope = scopes.CreateScope();
        var syncCheck = scope.ServiceProvider.GetRequiredService<SyncCheckService>();

        var results = await syncCheck.CheckAllAsync(ct);
        // Statuses are compared ordinally and case-sensitively; any status other than these two
        // counts toward neither total.
        var reindex = results.Count(r => r.Status == "inactive_model");
        var missing = results.Count(r => r.Status == "deleted");

        return new SyncCounts(ReindexNeededCount: reindex, MissingSourceCount: missing);
    }
}
