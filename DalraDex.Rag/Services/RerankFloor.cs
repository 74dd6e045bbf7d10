namespace DalraDex.Rag.Services;

/// <summary>
/// The relevance floor applied to reranked search results.
///
/// A reranker orders candidates but never decides whether the <b>best</b> of them
/// is good enough to keep — it always returns something, however weak. The floor
/// removes reranked results scored below it, so a question with no relevant
/// document gets an honest empty result instead of padding.
///
/// The floor applies to reranked results only. A fused <c>rrf</c> score has a
/// different range, so fused results are passed through untouched.
///</summary>
public static class RerankFloor
{
    /// <summary>
    /// The strategy that names a keyword search.
    ///
    /// It is the one strategy the floor leaves alone even on reranked profiles:
    /// a caller asking for keywords has committed to the literal terms, which the
    /// cross-encoder may score poorly. Every other strategy takes the floor.
    /// </summary>
    public const string KeywordStrategy = "keyword";

    /// <summary>
    /// Whether the caller committed to <see cref="KeywordStrategy"/> — the one value the
    /// floor must leave alone, checked in one place.
    /// </summary>
    /// <param name="requestedStrategy">The requested search strategy, if any.</param>
    public static bool IsExplicitKeywordRequest(string? requestedStrategy) =>
        string.Equals(requestedStrategy?.Trim(), KeywordStrategy, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The outcome of one application.
    /// </summary>
    /// <param name="Kept">
    /// Exactly what the caller receives; the unapplied result verbatim otherwise.
    /// </param>
    /// <param name="Applied">
    /// <c>true</c> only when the floor ran — reranked, configured, and not an explicit
    /// keyword request. A profile with no floor, an rrf result, and an explicit keyword
    /// call all report <c>false</c>.
    /// </param>
    /// <param name="Considered">Items examined.</param>
    /// <param name="BestScore">
    /// The top score before the floor. Null only when there was nothing to score.
    /// </param>
    public readonly record struct Verdict(
        IReadOnlyList<FilerSearchResultItem> Kept,
        bool Applied,
        int Considered,
        float? BestScore)
    {
        /// <summary>
        /// How many below-floor items the exact-term rule let through.
        /// </summary>
        public int KeptForExactTerm { get; init; }

        /// <summary>
        /// What the floor exists for: a non-empty candidate set, all below it, so
        /// the caller gets an honest empty instead of padding.
        /// </summary>
        public bool NothingRelevant => Applied && Kept.Count == 0 && Considered > 0;

        /// <summary>How many items the floor removed.</summary>
        public int Dropped => Considered - Kept.Count;
    }

    /// <summary>
    /// Applies the floor.
    /// </summary>
    /// <param name="requestedStrategy">
    /// The strategy the caller actually asked for, if they asked for one; <c>keyword</c>
    /// opts out. <c>null</c> for an unconstrained search.
    /// </param>
    public static Verdict Apply(FilerSearchResult result, float minRerankScore, string? requestedStrategy = null)
    {
        // A null result is a caller error and is rejected before anything is read from it.
        ArgumentNullException.ThrowIfNull(result);

        var items = result.Items;
        // A failed or empty result passes through unchanged with no best score, so Max below
        // always sees at least one item.
        if (!result.Success || items.Count == 0)
        {
            return new Verdict(items, Applied: false, Considered: items.Count, BestScore: null);
        }

        // The top score is taken before the floor decision, so untouched results still report it.
        var best = items.Max(i => i.Score);
        // A floor of zero or below turns the floor off, so no score can be dropped by it.
        if (!result.Reranked || minRerankScore <= 0 || IsExplicitKeywordRequest(requestedStrategy))
        {
            // Not a rerank score, the floor is off, or the caller asked for keywords —
            // the result survives untouched.
            return new Verdict(items, Applied: false, Considered: items.Count, BestScore: best);
        }

        // An ordinary result is floored; exact-term evidence is kept even below the floor.
        var kept = items
            .Where(i => i.Score >= minRerankScore || i.ExactTerm is not null)
            .ToList();

        // Only items below the floor can be below it here, and each was kept by ExactTerm. For
        // example, with a floor of 0.3 and scores 0.8, 0.2 (exact term) and 0.1, Kept holds two
        // items, KeptForExactTerm is 1 and Dropped is 1.
        return new Verdict(kept, Applied: true, Considered: items.Count, BestScore: best)
        {
            KeptForExactTerm = kept.Count(i => i.Score < minRerankScore),
        };
    }
}
