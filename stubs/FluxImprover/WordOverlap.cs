// A small replacement of the FluxImprover package, which no registry here serves: only the members Filer uses.
using System.Text.RegularExpressions;

namespace FluxImprover;

/// <summary>Content-word overlap, the measure the pipeline scores pairs and queries with.</summary>
internal static partial class WordOverlap
{
    public static HashSet<string> Words(string text)
        => Word().Matches(text.ToLowerInvariant()).Select(m => m.Value).Where(w => w.Length > 1).ToHashSet(StringComparer.Ordinal);

    /// <summary>The share of <paramref name="part"/>'s words that occur in <paramref name="whole"/>.</summary>
    public static double Covered(string part, string whole)
    {
        var words = Words(part);
        if (words.Count == 0)
        {
            return 0;
        }
        var pool = Words(whole);
        return words.Count(pool.Contains) / (double)words.Count;
    }

    [GeneratedRegex(@"[\p{L}\p{N}]+")]
    private static partial Regex Word();
}
