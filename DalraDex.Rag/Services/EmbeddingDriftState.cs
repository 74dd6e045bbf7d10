namespace DalraDex.Rag.Services;

/// <summary>
/// Singleton state tracking whether the stored embeddings predate a fingerprint change
/// (the configured embedder, or a resolved model's revision / quantization, differs from
/// the install's recorded fingerprint) and, in the upgrade case, which files have been
/// re-indexed since the fingerprint flipped. Initialized at bootstrap
/// from the fingerprint comparison; consulted by the RAG pipeline to decide
/// whether an unchanged file needs re-embedding once after an upgrade or a
/// fingerprint change.
/// </summary>
public sealed class EmbeddingDriftState
{
    /// <summary>
    /// One lock guards every member, so Set is seen as a whole by concurrent readers.
    /// </summary>
    readonly object _lock = new();
    /// <summary>
    /// Paths differing only by case count as the same file. Callers must otherwise use the same
    /// normalization.
    /// </summary>
    HashSet<string> _reindexedPaths = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>True when a fingerprint change forces re-embedding of unchanged files.</summary>
    public bool DriftDetected { get; private set; }

    /// <summary>Why drift was detected. See <see cref="EmbeddingDriftReason"/>.</summary>
    public EmbeddingDriftReason DriftReason { get; private set; }

    /// <summary>Current embedding model.</summary>
    public string CurrentModel { get; private set; } = string.Empty;

    /// <summary>Current vector dimension.</summary>
    public int CurrentDimension { get; private set; }

    /// <summary>Current fingerprint.</summary>
    public string CurrentFingerprint { get; private set; } = string.Empty;

    /// <summary>Previous fingerprint from DB (null if fresh install).</summary>
    public string? PreviousFingerprint { get; private set; }

    /// <summary>The vector-space revision the stored vectors were produced with. Null when unobserved.</summary>
    public string? ObservedVectorSpaceRevision { get; private set; }

    /// <summary>Initializes state from boot sequence evaluation.</summary>
    public void Set(bool drift, string model, int dimension, string currentFp, string? previousFp)
        => Set(drift, model, dimension, currentFp, previousFp, drift ? EmbeddingDriftReason.FingerprintTupleChanged : EmbeddingDriftReason.None);

    /// <summary>Initializes state from boot sequence evaluation, with the mismatch reason.</summary>
    public void Set(bool drift, string model, int dimension, string currentFp, string? previousFp, EmbeddingDriftReason reason)
    {
        lock (_lock)
        {
            DriftDetected = drift;
            // The supplied reason is ignored when there is no drift.
            DriftReason = drift ? reason : EmbeddingDriftReason.None;
            CurrentModel = model;
            CurrentDimension = dimension;
            CurrentFingerprint = currentFp;
            PreviousFingerprint = previousFp;
            // Each Set starts a fresh set, so files re-indexed under an earlier fingerprint must
            // be re-indexed again.
            _reindexedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>Records the vector-space revision the embedder's existing vectors carry.</summary>
    public void RecordObservedVectorSpaceRevision(string? revision)
    {
        lock (_lock)
        {
            // Set does not reset this value, so it survives re-initialization.
            ObservedVectorSpaceRevision = revision;
        }
    }

    /// <summary>Marks a file as successfully re-indexed under the new fingerprint.</summary>
    public void MarkReindexed(string normalizedPath)
    {
        lock (_lock)
        {
            // Marking the same path twice is harmless. ReindexedCount counts distinct paths.
            _reindexedPaths.Add(normalizedPath);
        }
    }

    /// <summary>Checks whether a file has already been re-indexed post-fingerprint-change.</summary>
    public bool IsReindexed(string sourcePath)
    {
        lock (_lock)
        {
            // Only case is folded, so sourcePath must already be normalized the way
            // MarkReindexed's caller normalized it.
            return _reindexedPaths.Contains(sourcePath);
        }
    }

    /// <summary>Count of files re-indexed so far.</summary>
    public int ReindexedCount
    {
        get { lock (_lock) { return _reindexedPaths.Count; } }
    }
}
