// A small replacement of the FluxIndex package, which no registry here serves: only the members Filer calls.
using FluxIndex.Core.Application.Models;
using FluxIndex.Core.Domain.ValueObjects;

namespace FluxIndex.Core.Application.Interfaces;

/// <summary>The stored vectors of one embedding identity (the bound one).</summary>
public interface IVectorStore
{
    /// <summary>Names the identity whose vectors the calls below look at.</summary>
    void BindIdentity(EmbeddingIdentity identity);

    /// <summary>Stamps <paramref name="revision"/> on stored vectors that carry none; the count, or null when the store failed.</summary>
    Task<int?> AdoptUnrecordedVectorsAsync(string revision, CancellationToken cancellationToken = default);

    /// <summary>Stored vectors not recorded under <paramref name="revision"/>; null when the store cannot tell.</summary>
    Task<int?> CountVectorsOutsideSpaceAsync(string revision, CancellationToken cancellationToken = default);

    /// <summary>True when the vector table of the bound identity can be read.</summary>
    Task<bool> VerifyHealthAsync(CancellationToken cancellationToken = default);

    Task<bool> HasVectorsForDocumentAsync(string documentHash, CancellationToken cancellationToken = default);
}

/// <summary>The vector tables, one per embedding identity (<c>chunk_embeddings_&lt;fingerprint&gt;</c>).</summary>
public interface IVectorStoreManager
{
    Task<IReadOnlyList<CollectionInfo>> ListCollectionsAsync(CancellationToken cancellationToken = default);

    Task DeleteCollectionAsync(string name, CancellationToken cancellationToken = default);
}
