namespace DalraDex.Agent.Routing;

/// <summary>
/// How a remember call was carried through.
///
/// Call sites that need to know whether the conclusion was recorded must test this explicitly;
/// using the <see cref="MemorizeResult"/> return value as a precondition was the bug that
/// left the agent answering "Recorded." after a failed write.
/// (routing-index-design note 10 "write result must be checked").
/// </summary>
public enum MemorizeStatus
{
    /// <summary>The node was written and the index updated (or, for a no-op remember, already matched).</summary>
    Succeeded = 0,

    /// <summary>The conclusion was not carried through. See <see cref="MemorizeResult.Details"/> for why.</summary>
    Failed = 1,
}
