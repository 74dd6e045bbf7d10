// A small replacement of the FluxIndex package, which no registry here serves: only the members Filer calls.
namespace FluxIndex.Core.Application.Interfaces;

/// <summary>Re-scores retrieval candidates against the query (a cross-encoder or a remote service).</summary>
public interface IReranker
{
    /// <summary>The candidates re-scored, best first, at most <see cref="RerankOptions.TopN"/>.</summary>
    Task<IEnumerable<RerankResult>> RerankAsync(
        string query,
        IEnumerable<RetrievalCandidate> candidates,
        RerankOptions options,
        CancellationToken cancellationToken = default);
}

/// <summary>One retrieved chunk handed to a reranker.</summary>
public class RetrievalCandidate
{
    public string Id { get; init; } = "";

    public string Content { get; init; } = "";

    public float InitialScore { get; init; }

    public int InitialRank { get; init; }
}

/// <summary>A candidate with the reranker's score.</summary>
public class RerankResult : RetrievalCandidate
{
    public float RerankScore { get; init; }
}

public sealed class RerankOptions
{
    public int TopN { get; init; } = 10;
}
