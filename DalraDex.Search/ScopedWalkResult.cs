namespace DalraDex.Search;

/// <summary>
/// Only Completed means the whole scope was visited; every other value marks a partial walk.
/// </summary>
public enum ScopeWalkStop
{
    /// <summary>Every tracked directory under the scope was visited within the limits.</summary>
    Completed,

    /// <summary>The walk reached its result limit and stopped.</summary>
    ResultLimit,

    /// <summary>The walk reached its entry limit and stopped.</summary>
    EntryLimit,

    /// <summary>The walk exceeded its time limit and stopped.</summary>
    TimeLimit,
}
