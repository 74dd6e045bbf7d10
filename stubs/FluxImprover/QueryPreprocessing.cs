// A small replacement of the FluxImprover package, which no registry here serves: only the members Filer uses.
using System.Text.RegularExpressions;

namespace FluxImprover.QueryPreprocessing;

public enum QueryIntent
{
    General,
    Definition,
    HowTo,
    Comparison,
    Listing,
    Factual,
}

public sealed record QueryPreprocessingResult(string OriginalQuery, string ExpandedQuery, QueryIntent Intent);

public interface IQueryPreprocessingService
{
    Task<QueryPreprocessingResult> PreprocessAsync(string query, CancellationToken cancellationToken = default);
}

/// <summary>
/// Normalises a search query (whitespace, trailing question marks) and tells its intent from its wording
/// (English and Korean cue words).
/// </summary>
public sealed partial class QueryPreprocessingService : IQueryPreprocessingService
{
    public Task<QueryPreprocessingResult> PreprocessAsync(string query, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(query);
        var expanded = Spaces().Replace(query, " ").Trim().TrimEnd('?', '？', '!', '.').Trim();
        if (expanded.Length == 0)
        {
            expanded = query.Trim();
        }
        return Task.FromResult(new QueryPreprocessingResult(query, expanded, IntentOf(expanded)));
    }

    internal static QueryIntent IntentOf(string query)
    {
        var q = query.ToLowerInvariant();
        if (Comparison().IsMatch(q)) return QueryIntent.Comparison;
        if (HowTo().IsMatch(q)) return QueryIntent.HowTo;
        if (Definition().IsMatch(q)) return QueryIntent.Definition;
        if (Listing().IsMatch(q)) return QueryIntent.Listing;
        if (Factual().IsMatch(q)) return QueryIntent.Factual;
        return QueryIntent.General;
    }

    [GeneratedRegex(@"\s+")]
    private static partial Regex Spaces();

    [GeneratedRegex(@"\b(vs\.?|versus|compare|comparison|difference between)\b|차이|비교")]
    private static partial Regex Comparison();

    [GeneratedRegex(@"^(how (do|to|can|should)|steps to)\b|방법|어떻게|하는 법")]
    private static partial Regex HowTo();

    [GeneratedRegex(@"^(what (is|are|does)|define|meaning of)\b|(이|가)?\s*(뭐야|무엇|뜻|의미)")]
    private static partial Regex Definition();

    [GeneratedRegex(@"^(list|which|name all)\b|목록|종류")]
    private static partial Regex Listing();

    [GeneratedRegex(@"^(who|when|where|how (many|much))\b|누구|언제|어디|몇")]
    private static partial Regex Factual();
}
