/*
 * Why embedding drift is reported; each Drift-named member aliases the member just before it.
 */
namespace DalraDex.Rag.Services;

/// <summary>Why <see cref="EmbeddingDriftState"/> reports drift.</summary>
public enum EmbeddingDriftReason
{
    None,
    FingerprintTupleChanged,
    FingerprintDrift = FingerprintTupleChanged,
    VectorSpaceRevision,
    RevisionDrift = VectorSpaceRevision,
}
