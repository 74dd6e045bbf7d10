using FluxIndex.Core.Application.Interfaces;

namespace DalraDex.Rag.Services;

/// <summary>
/// Exact-term evidence marking. A query term that is identifier-shaped and closed-vocabulary
/// rare — an exact id like <c>legacy_EXT-77AZ</c>, not an ordinary word — marks any row that
/// holds it. The mark clears the relevance floor: the vector floor was built for prose queries
/// and text holding nothing of a rare, exact term is not evidence. A mark is a floor PASS, never
/// a ranking boost, and nothing here touches the BM25 or vector lists themselves.
/// </summary>
/// <remarks>
/// Generic by construction: detection runs on query TERMS (character classes) and rarity runs on
/// the live document-frequency lookup — no vocabulary list. A term qualifies only when it occurs
/// in at most <see cref="MaxDocumentFrequency"/> indexed documents, so a repeated code must also
/// be a RARE one; if the frequency lookup fails, nothing is marked.
/// </remarks>
public sealed partial class ExactTermEvidence
{
    /// <summary>A query term matching in more indexed documents than this is not exact evidence.</summary>
    public const int MaxDocumentFrequency = 3;

    /// <summary>Bounds the frequency lookup on a very long query.</summary>
    public const int MaxTermsLookedUp = 8;

    private IKeywordSearchService _keywordIndex;
    private Microsoft.Extensions.Logging.ILogger<ExactTermEvidence> _logger;

    public ExactTermEvidence(
        IKeywordSearchService keywordIndex,
        Microsoft.Extensions.Logging.ILogger<ExactTermEvidence> logger)
    {
        _keywordIndex = keywordIndex;
        _logger = logger;
    }

    /// <summary>A (3+)-character identifier shape — digit-bearing (model numbers, codes).</summary>
    public static bool IsIdentifierShaped(string term)
        => term.Length >= 3 && term.Any(char.IsDigit);

    /// <summary>
    /// Marks <c>ExactTerm</c> (the matched term) on every returned row whose own content holds a
    /// rare identifier-shaped query term. Rows are returned unchanged when there is nothing to
    /// mark or the lookup fails — marking is evidence, never a requirement.
    /// </summary>
    public async Task<List<FilerSearchResultItem>> MarkAsync(
        string query,
        List<FilerSearchResultItem> items,
        System.Threading.CancellationToken ct)
    {
        // An empty row list or a blank query returns the same list instance without any index
        // lookup.
        if (items.Count == 0 || string.IsNullOrWhiteSpace(query)) return items;

        List<string> rare;
        // A cancellation is rethrown only when it comes from this caller's token. Any other
        // exception, including a cancellation raised elsewhere, is logged and the rows come back
        // unmarked.
        try
        {
            rare = await RareTermsAsync(query, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            LogLookupFailed(_logger, ex);
            return items;
        }
        if (rare.Count == 0) return items;

        var marked = 0;
        // Builds a new list, so the caller's list is not modified. Unmarked rows keep their
        // original instances.
        var result = new List<FilerSearchResultItem>(items.Count);
        foreach (var item in items)
        {
            var held = HeldTerm(item.Content, rare);
            if (held is not null) marked++;
            // Only the first rare term in query order is recorded, even if the row holds several.
            result.Add(held is null ? item : item with { ExactTerm = held });
        }
        // Checking IsEnabled first skips the string.Join when debug logging is off.
        if (marked > 0 && _logger.IsEnabled(Microsoft.Extensions.Logging.LogLevel.Debug))
            LogMarked(_logger, marked, items.Count, string.Join(", ", rare));
        return result;
    }

    private async Task<List<string>> RareTermsAsync(string query, System.Threading.CancellationToken ct)
    {
        // Distinct runs before Take, so repeated terms don't use up slots. A query with ten
        // distinct digit-bearing terms looks up only the first eight.
        var candidates = _keywordIndex.Tokenize(query)
            .Where(IsIdentifierShaped)
            .Distinct()
            .Take(MaxTermsLookedUp)
            .ToList();
        if (candidates.Count == 0) return [];
        var frequencies = await _keywordIndex.GetDocumentFrequenciesAsync(candidates, ct);
        // A term missing from the dictionary or with a frequency of 0 is not marked. A frequency
        // of 4 is over the limit and is not marked either.
        return candidates.Where(term => frequencies.TryGetValue(term, out var df) && df is >= 1 and <= MaxDocumentFrequency).ToList();
    }

    private string? HeldTerm(string? content, List<string> rare)
    {
        if (string.IsNullOrEmpty(content)) return null;
        // The comparison is ordinal, so a match relies on Tokenize producing the same form for a
        // term in the query and in the content.
        var contentTerms = _keywordIndex.Tokenize(content).ToHashSet(StringComparer.Ordinal);
        return rare.FirstOrDefault(contentTerms.Contains);
    }

    [Microsoft.Extensions.Logging.LoggerMessage(
        Level = Microsoft.Extensions.Logging.LogLevel.Warning,
        Message = "Exact-term check skipped: the keyword index lookup failed; the relevance floor applies to every row")]
    private static partial void LogLookupFailed(Microsoft.Extensions.Logging.ILogger logger, Exception ex);

    [Microsoft.Extensions.Logging.LoggerMessage(
        Level = Microsoft.Extensions.Logging.LogLevel.Debug,
        Message = "Exact-term check: {Marked} of {Total} rows hold a rare query term ({Terms}) and are kept through the relevance floor")]
    private static partial void LogMarked(
        Microsoft.Extensions.Logging.ILogger logger, int marked, int total, string terms);
}
