namespace DalraDex.Search;

/// <summary>
/// Structural bounds for ScopeWalker.Enumerate. Entries are checked before Match runs, so
/// the walk's work is bounded structurally rather than by pattern selectivity.
/// </summary>
/// <param name="MaxEntries">Entries visited across all scopes before the walk stops.</param>
/// <param name="MaxDuration">Wall-clock ceiling, or null for unbounded.</param>
public sealed record ScopeWalkOptions(long MaxEntries, TimeSpan? MaxDuration)
{
    /// <summary>Default bounds: an entry ceiling plus an interactive time budget.</summary>
    public static ScopeWalkOptions Default { get; } = new(250_000, TimeSpan.FromSeconds(8));

    /// <summary>Both bounds lifted, for internal callers that impose their own.</summary>
    public static ScopeWalkOptions Unbounded { get; } = new(long.MaxValue, null);
}
