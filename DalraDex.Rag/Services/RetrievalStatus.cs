namespace DalraDex.Rag.Services;

/// <summary>
/// Retrieval health of one RAG turn; <see cref="RetrievalStatusWire"/> renders it on the wire.
/// </summary>
public enum RetrievalStatus
{
    /// <summary>Passages above the relevance floor were found.</summary>
    Ok,

    /// <summary>Nothing was found.</summary>
    Empty,

    /// <summary>The search failed.</summary>
    Error,

    /// <summary>Passages were found, but none cleared the rerank floor.</summary>
    NothingRelevant,

    /// <summary>The search ran out of its time budget.</summary>
    TimedOut,

    /// <summary>The host's name for <see cref="Ok"/>: the turn can be answered from what was found.</summary>
    Answerable = Ok,

    /// <summary>The folder in scope has nothing to search.</summary>
    ScopeEmpty,
}
