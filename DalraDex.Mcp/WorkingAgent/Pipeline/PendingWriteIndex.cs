namespace DalraDex.Mcp.WorkingAgent.Pipeline;

/// <summary>
/// One filesystem change still waiting for its matching file-system event, together with
/// the context of the tool call that registered it.
/// </summary>
public sealed record PendingWriteEntry(
    string NormalizedPath,
    FsChangeKind Kind,
    DateTimeOffset RegisteredAt,
    string? SessionId,
    string? ParentEventId,
    int ParentDepth,
    string? RootAgentId = null,
    DateTimeOffset? ChainStartedAtUtc = null,
    string? CallId = null,
    IReadOnlyList<string>? RuleLineage = null,
    string? Item = null);
