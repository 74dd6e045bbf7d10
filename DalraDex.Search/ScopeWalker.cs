using DalraDex.Search.Models;

namespace DalraDex.Search;

/// <summary>
/// Enumerates a directory tree scope on demand (after a query arrives) and yields
/// FileSearchResults that match it. Unlike SearchEngine.FilterAndSortResults, which is
/// bounded by the known index, this walks the actual filesystem, so the walk is explicitly,
/// structurally bounded and every access is skip-and-continue.
/// </summary>
public static class ScopeWalker
{
    /// <summary>
    /// Resolve the scopes to walk: a copy of the search locations, else BasePath when it exists,
    /// else empty.
    /// </summary>
    public static IReadOnlyList<string> Scopes(FileSearchQuery query)
    {
        IReadOnlyList<string>? locations = query.SearchLocations;
        if (locations is { Count: > 0 })
        {
            // Returns a copy, so the walk does not depend on the query's list after it starts.
            return [.. query.SearchLocations];
        }

        if (!string.IsNullOrEmpty(query.BasePath) && Directory.Exists(query.BasePath))
        {
            return [query.BasePath];
        }

        return [];
    }

    /// <summary>
    /// Walk the resolved scopes, yielding matches. Termination is structural: bounds are
    /// checked at every entry and the method returns on hitting any of them, so the cost
    /// of a bound does not depend on result distribution. Inaccessible entries are skipped.
    /// </summary>
    public static IEnumerable<FileSearchResult> Enumerate(
        FileSearchQuery query,
        ScopeWalkOptions options,
        ScopeWalkProgress progress,
        CancellationToken ct = default)
    {
        // Only options is defaulted. progress is written at every entry and must be supplied.
        options ??= ScopeWalkOptions.Default;

        System.Text.RegularExpressions.Regex pattern =
            FileNameMatcher.BuildPattern(query.SearchText, query.UseRegex, query.CaseSensitive);

        // Skip permission-denied subtrees in native enumeration rather than by catching
        // an IO exception per inaccessible directory.
        var enumOptions = new EnumerationOptions
        {
            IgnoreInaccessible = true,
            RecurseSubdirectories = query.IncludeSubdirectories,
            AttributesToSkip = FileAttributes.Hidden | FileAttributes.System,
        };

        var clock = System.Diagnostics.Stopwatch.StartNew();
        // The result count spans all scopes, so MaxResults limits the whole walk, not each scope.
        var count = 0;
        foreach (var scope in Scopes(query))
        {
            if (!Directory.Exists(scope))
            {
                continue;
            }

            var entries = Directory.EnumerateFileSystemEntries(scope, "*", enumOptions);
            foreach (var entry in entries)
            {
                // Cancellation throws out of the enumerator instead of setting Stopped. Callers
                // must catch it, and progress then holds the count reached so far.
                ct.ThrowIfCancellationRequested();

                if (++progress.EntriesVisited > options.MaxEntries)
                {
                    // Undoes the increment for the entry that crossed the bound, so EntriesVisited
                    // equals MaxEntries. With the default bound it reports 250,000, not 250,001.
                    progress.EntriesVisited--;
                    progress.Stopped = ScopeWalkStop.EntryLimit;
                    yield break;
                }

                // Poll the clock every 1024 entries, not every entry: Stopwatch.Elapsed per
                // entry is a measurable tax on large scopes.
                if (options.MaxDuration is { } budget &&
                    (progress.EntriesVisited & 1023) == 0 &&
                    clock.Elapsed > budget)
                {
                    // The clock is checked only when EntriesVisited reaches 1024, 2048, and so on.
                    // The walk can therefore run up to 1023 entries past the budget, and a walk
                    // under 1024 entries is never time-limited.
                    progress.Stopped = ScopeWalkStop.TimeLimit;
                    yield break;
                }

                FileSearchResult? match = null;
                try
                {
                    match = FileNameMatcher.Match(entry, query, pattern);
                }
                catch (UnauthorizedAccessException)
                {
                    // Entry not accessible; skip and continue.
                }
                catch (IOException)
                {
                    // File vanished between enumeration and Match. Skip and continue.
                }
                catch (System.Text.RegularExpressions.RegexMatchTimeoutException)
                {
                    // Adversarial regex pattern; skip this entry rather than fail the walk.
                }

                if (match is null)
                {
                    continue;
                }

                yield return match;

                // With `>=`, a MaxResults of zero or less still stops after the first match, which
                // is already yielded.
                if (++count >= query.MaxResults)
                {
                    progress.Stopped = ScopeWalkStop.ResultLimit;
                    // If every scope is exhausted without hitting a bound, Stopped is left
                    // unchanged.
                    yield break;
                }
            }
        }
    }
}
