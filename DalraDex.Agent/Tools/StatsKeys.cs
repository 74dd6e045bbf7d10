namespace DalraDex.Agent.Tools;

/// <summary>
/// jsonProps key names placed on file-tool results: completeness, scope, and
/// recovery affordance. Server-side keys only — the UI shares no type.
///
/// Placement mirrors the other structured keys on results: the AI-facing JSON body, plus a jsonProps
/// metadata companion (the host reads jsonProps, so tool authors ship both).
/// </summary>
public static class StatsKeys
{
    /// <summary>DirectoryTree: entries actually visited (also a jsonProps companion in DirectoryTreeTool).</summary>
    public const string EntriesVisited = "entriesVisited";

    /// <summary>ReadTextFile/ReadBytes: file bytes actually consumed by this call.</summary>
    public const string BytesRead = "bytesRead";

    /// <summary>Why the DirectoryTree walk stopped — "maxDepth"|"maxEntries"|"timeout"|"cancelled"; absent when complete.</summary>
    public const string StoppedBy = "stoppedBy";

    /// <summary>DirectoryTree: where the walk ran — "Plugin"|"Roots"|"Wsl"; absent on resolution failures.</summary>
    public const string ScopeKind = "scopeKind";

    /// <summary>WriteFile/ReplaceText: the exception type name behind a filesystem failure — cheap triage in the tool log.</summary>
    public const string ErrorClass = "errorClass";
}
