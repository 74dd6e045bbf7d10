namespace DalraDex.Search;

/// <summary>
/// Reports how far a ScopeWalker.Enumerate walk got. Lazy enumeration cannot return values
/// alongside IEnumerable, so progress rides out as a mutable per-run object.
/// </summary>
public sealed class ScopeWalkProgress
{
    /// <summary>Entries the walk examined across all scopes.</summary>
    public long EntriesVisited { get; internal set; }

    /// <summary>Why the walk stopped.</summary>
    public ScopeWalkStop Stopped { get; internal set; }

    /// <summary>True when a bound cut the walk short and the result set is partial.</summary>
    public bool Truncated => Stopped is ScopeWalkStop.EntryLimit or ScopeWalkStop.TimeLimit;
}
