// A small replacement of the FluxFeed package, which no registry here serves: only the members Filer calls.
namespace FluxFeed.Domain.Enums;

/// <summary>
/// Where an entry is in the pipeline: Processing → Extracted → Refined (chunked) → Active.
/// IVault.ListAsync(stage) lists the entries at that stage or a later one, never Error ones.
/// Refined is declared after Active on purpose: the stuck-entry reconciliation lists Refined to
/// find only the entries a cut-short run left between chunking and indexing, while a list from
/// an earlier stage (Extracted, Embedded, Active) still includes them.
/// </summary>
public enum ProcessingStage
{
    Processing,
    Extracted,
    Embedded,
    Active,
    Refined,
    Error,
}

/// <summary>Whether an entry's index still matches its source.</summary>
public enum SyncStatus
{
    Synced,

    /// <summary>Marked for re-processing; the next MemorizeAsync rebuilds it.</summary>
    Stale,

    Removing,

    /// <summary>The index rows are gone but the entry folder could not be deleted yet; RemoveAsync retries.</summary>
    RemovalDeferred,
}
