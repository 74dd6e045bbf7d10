using System.Text.RegularExpressions;
using FluxIndex.Core.Application.Interfaces;
using FluxIndex.Core.Domain.ValueObjects;
using Microsoft.Extensions.Logging;

namespace DalraDex.Rag.Services;

/// <summary>
/// Notices a new embedding identity before any of its vectors is used. Drift is
/// matched on the identity's fingerprint: vec tables of other fingerprints that
/// still hold rows mean the stored index was built with another identity. A
/// single such table names the previous fingerprint; several leave it unknown.
///
/// Besides the fingerprint, the vector-space revision recorded beside the
/// stored vectors is probed once per load (ObserveVectorSpaceRevisionAsync):
/// rows outside the loaded revision mean the embedding library computes
/// different vectors than the index was built with, and a revision drift
/// episode is opened for them.
///
/// Once every row has been re-embedded, CommitIfResolvedAsync drops the vec
/// tables of earlier identities and clears the episode.
/// </summary>
public sealed partial class EmbeddingIdentityDetector
{
    private readonly LegacyEmbeddingMarker legacyMarker;
    private readonly EmbeddingDriftState state;
    private readonly IVectorStoreManager vectorStoreManager;
    private readonly IVectorStore vectorStore;
    private readonly IEmbeddingService embeddingService;
    private readonly ILogger<EmbeddingIdentityDetector>? logger;

    /// <summary>
    /// PreviousFingerprint is null both when there is no drift and when several earlier tables
    /// leave it unknown.
    /// </summary>
    public sealed record Verdict(bool DriftDetected, string CurrentFingerprint, string? PreviousFingerprint);

    // chunk_embeddings_ followed by an eight-digit lowercase hex fingerprint.
    // Anything else is not ours to drop.
    [GeneratedRegex("^chunk_embeddings_([0-9a-f]{8})$")]
    private static partial Regex FingerprintTable();

    internal sealed record VecTableInfo(string TableName, string Fingerprint, int RowCount);

    public EmbeddingIdentityDetector(
        LegacyEmbeddingMarker legacyMarker,
        EmbeddingDriftState state,
        IVectorStoreManager vectorStoreManager,
        IVectorStore vectorStore,
        IEmbeddingService embeddingService,
        ILogger<EmbeddingIdentityDetector>? logger = null)
    {
        this.legacyMarker = legacyMarker;
        this.state = state;
        this.vectorStoreManager = vectorStoreManager;
        this.vectorStore = vectorStore;
        this.embeddingService = embeddingService;
        this.logger = logger;
    }

    /// <summary>
    /// Keeps only collections named by the fingerprint pattern and takes their entry count as the
    /// row count. Other collections never reach the drift check or the drop.
    /// </summary>
    private async Task<IReadOnlyList<VecTableInfo>> ListFingerprintTablesAsync(CancellationToken ct)
    {
        var collections = await vectorStoreManager.ListCollectionsAsync(ct);
        var tables = new List<VecTableInfo>(collections.Count);
        foreach (var collection in collections)
        {
            var match = FingerprintTable().Match(collection.Name);
            if (match.Success)
            {
                tables.Add(new VecTableInfo(collection.Name, match.Groups[1].Value, collection.EntryCount));
            }
        }
        return tables;
    }

    /// <summary>
    /// Compares the vec tables against the current fingerprint and records the
    /// result in the drift state. Idempotent — may be re-checked at every load.
    /// An open vector-space revision episode is not cleared by a clean verdict.
    /// </summary>
    public async Task<Verdict> EvaluateAsync(EmbeddingIdentity current, CancellationToken ct = default)
    {
        var currentFp = current.Fingerprint;

        // Only tables of another fingerprint that still hold rows count as drift. Empty leftovers
        // raise no episode, though CommitIfResolvedAsync drops them too.
        var stale = (await ListFingerprintTablesAsync(ct))
            .Where(t => t.Fingerprint != currentFp && t.RowCount > 0)
            .ToList();

        // Example: current "aaaaaaaa", stored "bbbbbbbb" with 10 rows and "cccccccc" with 0 rows
        // gives one stale table, so PreviousFingerprint is "bbbbbbbb". With a second non-empty
        // table it would be null.
        Verdict verdict = stale.Count switch
        {
            0 => new Verdict(false, currentFp, null),
            1 => new Verdict(true, currentFp, stale[0].Fingerprint),
            _ => new Verdict(true, currentFp, null),
        };

        if (stale.Count > 1 && logger != null)
        {
            LogSeveralOldTables(logger, stale.Count, currentFp);
        }

        if (!verdict.DriftDetected && state.DriftDetected && state.DriftReason == EmbeddingDriftReason.VectorSpaceRevision)
        {
            // A revision episode is open: a matching fingerprint does not mean the
            // stored vectors are in the current space, so the episode stays.
            return verdict;
        }

        state.Set(verdict.DriftDetected, current.Model, current.Dimension, currentFp, verdict.PreviousFingerprint);
        return verdict;
    }

    /// <summary>
    /// Ends an open drift episode once nothing is left to re-embed: no inactive
    /// model rows remain and no stored vector lies outside the observed
    /// vector-space revision. Drops every vec table of an earlier identity and
    /// clears the drift state.
    /// </summary>
    public async Task<bool> CommitIfResolvedAsync(int remainingInactiveModel, CancellationToken ct = default)
    {
        // Nothing to commit without an open episode. Rows still under an inactive model mean the
        // re-embed is unfinished.
        if (!state.DriftDetected || remainingInactiveModel > 0)
            return false;

        var observedRevision = state.ObservedVectorSpaceRevision;
        // An empty observed revision skips this probe. A null count, meaning the store cannot
        // tell, is not "> 0", so it does not block the commit.
        if (!string.IsNullOrEmpty(observedRevision) &&
            await CountOutsideAsync(observedRevision, ct) is > 0)
        {
            return false;
        }

        // The episode is caught up: every table but the current identity's goes.
        var currentFp = state.CurrentFingerprint ?? embeddingService.GetIdentity().Fingerprint;

        // Every matching table not of the current fingerprint is dropped, whatever its row count.
        // Tables whose names fail the pattern are never touched.
        foreach (var table in await ListFingerprintTablesAsync(ct))
        {
            if (table.Fingerprint == currentFp)
                continue;
            await vectorStoreManager.DeleteCollectionAsync(table.TableName, ct);
            if (logger != null)
                LogTableDropped(logger, table.TableName, table.RowCount);
        }

        // Closing the episode clears PreviousFingerprint. A missing model is stored as an empty
        // string.
        state.Set(false, state.CurrentModel ?? "", state.CurrentDimension, currentFp, null);
        return true;
    }

    [LoggerMessage(Level = LogLevel.Information, Message = "Embedding vector-space revision {Revision} recorded for {Model} on {Count} stored vectors that had none (an index built before revisions were kept with the vectors).")]
    private static partial void LogRevisionAdopted(ILogger logger, string model, string revision, int count);

    [LoggerMessage(Level = LogLevel.Information, Message = "The vector store keeps no vector-space revisions — a change in how {Model} computes vectors cannot be detected here.")]
    private static partial void LogRevisionUntracked(ILogger logger, string model);

    [LoggerMessage(Level = LogLevel.Warning,
        Message = "{Count} stored vectors of {Model} are outside its loaded vector space {Revision}. The embedding library computes different vectors now (or a re-embed was cut short); every memorized entry is re-embedded in place (re-index needed).")]
    private static partial void LogOutsideSpace(ILogger logger, string model, int count, string revision);

    [LoggerMessage(Level = LogLevel.Warning,
        Message = "{Count} stored vectors of {Model} are outside its loaded vector space {Revision} while a drift episode is already active — left to the running episode.")]
    private static partial void LogOutsideDuringEpisode(ILogger logger, string model, int count, string revision);

    [LoggerMessage(Level = LogLevel.Warning, Message = "{Count} vec tables of earlier embedding identities hold rows beside the current {CurrentFp} — every memorized entry is re-embedded, and the commit drops them all.")]
    private static partial void LogSeveralOldTables(ILogger logger, int count, string currentFp);

    [LoggerMessage(Level = LogLevel.Information, Message = "Dropped vec table {Table} ({Rows} rows) of an earlier embedding identity — the re-embed into the current one is complete.")]
    private static partial void LogTableDropped(ILogger logger, string table, int rows);

    /// <summary>
    /// Records the vector-space revision this load sees and probes the stored
    /// vectors against it. Legacy vectors without a recorded revision are
    /// adopted first. When stored vectors lie outside the loaded revision and no
    /// episode is open, a vector-space revision drift episode is opened and
    /// true is returned.
    /// </summary>
    public async Task<bool> ObserveVectorSpaceRevisionAsync(string? loadedRevision, CancellationToken ct = default)
    {
        // Recorded before the empty check, so an empty or null revision is stored as well. Later
        // calls to CountOutsideLoadedSpaceAsync and CommitIfResolvedAsync then skip their probes.
        state.RecordObservedVectorSpaceRevision(loadedRevision);

        if (string.IsNullOrEmpty(loadedRevision))
            return false;

        var identity = embeddingService.GetIdentity();
        // Adoption runs before counting, so legacy rows without a revision are stamped first and
        // not reported as outside the loaded space.
        await AdoptLegacyRevisionAsync(identity.Model, ct);

        var count = await CountOutsideAsync(loadedRevision, ct);
        // Null means the store keeps no revisions. Drift of this kind cannot be seen, so no
        // episode is opened.
        if (count is null)
        {
            if (logger != null)
                LogRevisionUntracked(logger, identity.Model);
            return false;
        }
        if (count is 0)
            return false;

        if (state.DriftDetected)
        {
            // Episode already underway: the rows belong to it — no second episode.
            if (logger != null)
                LogOutsideDuringEpisode(logger, identity.Model, count.Value, loadedRevision);
            return false;
        }

        if (logger != null)
            LogOutsideSpace(logger, identity.Model, count.Value, loadedRevision);
        // The fingerprint has not changed, so there is no previous one. The VectorSpaceRevision
        // reason keeps EvaluateAsync from clearing this episode on a clean fingerprint verdict.
        state.Set(true, identity.Model, identity.Dimension, identity.Fingerprint, null,
            EmbeddingDriftReason.VectorSpaceRevision);
        return true;
    }

    /// <summary>
    /// Counts the stored vectors outside the observed vector-space revision.
    /// Returns null when no revision has been observed or the store cannot tell.
    /// </summary>
    public async Task<int?> CountOutsideLoadedSpaceAsync(CancellationToken ct = default)
    {
        var observed = state.ObservedVectorSpaceRevision;
        // No observed revision gives null rather than zero, so callers can tell "not probed" from
        // "none outside".
        return string.IsNullOrEmpty(observed) ? null : await CountOutsideAsync(observed, ct);
    }

    /// <summary>
    /// Adopts vectors the vector store could not have attributed on its own: an
    /// index built before revisions were kept with the vectors holds rows
    /// without one. The legacy marker's recorded revision is stamped onto those
    /// rows, and the marker is then deleted. When the store fails to adopt, the
    /// marker is kept for a later retry.
    /// </summary>
    private async Task AdoptLegacyRevisionAsync(string model, CancellationToken ct)
    {
        var result = await legacyMarker.ReadAsync(ct);
        if (!result.Exists)
            return;

        var recorded = result.Revision;
        // A marker with no recorded revision has nothing to stamp. It is deleted without touching
        // the store.
        if (!string.IsNullOrEmpty(recorded))
        {
            BindStore();
            var adopted = await vectorStore.AdoptUnrecordedVectorsAsync(recorded, ct);
            // Returning before Delete keeps the marker, so the next load retries the adoption.
            if (adopted is null)
                return; // store failure — keep the marker for a retry

            if (logger != null)
                LogRevisionAdopted(logger, model, recorded, adopted.Value);
        }

        legacyMarker.Delete();
    }

    /// <summary>
    /// Binds the store to the service's current identity before each revision query, so counts and
    /// adoption apply to that identity.
    /// </summary>
    private void BindStore() => vectorStore.BindIdentity(embeddingService.GetIdentity());

    private async Task<int?> CountOutsideAsync(string revision, CancellationToken ct)
    {
        BindStore();
        return await vectorStore.CountVectorsOutsideSpaceAsync(revision, ct);
    }
}
