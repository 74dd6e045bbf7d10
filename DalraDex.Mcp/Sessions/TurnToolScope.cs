namespace DalraDex.Mcp.Sessions;

using System.Collections.Frozen;
using MelnoTro.Host.Protocol;
using Microsoft.Extensions.Logging;

/// <summary>
/// Capability narrowing for one turn — the embedded runtime's analogue of Claude
/// Code's <c>--tools</c> / <c>--disallowedTools</c>, applied at the session level.
/// A turn that reads a folder has no business with write, receive, or git tools,
/// so the host can narrow the set, and that narrowing arrives here, inside the
/// tool-call channel.
/// </summary>
public sealed record TurnToolScope(string? Scope, string[]? ToolNames, string? ToolMode)
{
    /// <summary>
    /// Wire values, matched case-sensitively, so "None" or "READ-ONLY" is rejected.
    /// </summary>
    public const string None = "none";
    public const string ReadOnly = "read-only";

    /// <summary>
    /// Tools that cannot change anything. Classified by what the tool does,
    /// never by its name, so an MCP provider added later does not silently
    /// widen a read-only turn.
    /// </summary>
    public static readonly FrozenSet<string> ReadOnlyToolNames = new[]
    {
        // direct file access
        "ReadFile", "ListDirectory", "GlobFiles", "GrepFiles",
        "ReadOfficeDocument", "GetFileMetadata", "ComputeFileHash",
        "AnalyzeDirectorySize",
        // filer-mcp read surface
        "find_files", "get_file_info", "read_document", "get_document_outline",
        "find_similar_documents", "list_document_sections", "read_document_section",
        "search_knowledge", "list_memorized", "get_vault_stats", "get_status",
        "get_file_changes", "analyze_file", "get_search_index_stats",
        "sync_check", "list_scheduled_tasks", "list_file_versions",
        "diff_file_version",
    }.ToFrozenSet(StringComparer.Ordinal);

    /// <summary>A turn with no capability to narrow.</summary>
    public static TurnToolScope OnlyOffered(IReadOnlyList<string> tools) =>
        new(Scope: null, ToolNames: null, ToolMode: null) { OfferedSubset = tools };

    /// <summary>
    /// The subset the caller is actually offered. <c>null</c> when
    /// no offer is known.
    /// </summary>
    public IReadOnlyList<string>? OfferedSubset { get; init; }

    /// <summary>
    /// Rejects an unknown wire value rather than falling through to "everything".
    /// </summary>
    public static TurnToolScope? Parse(string? scope, string[]? toolNames, string? toolMode)
    {
        // All three absent means no narrowing at all, shown as null rather than an empty scope.
        if (scope is null && toolNames is null && toolMode is null)
            return null;
        if (scope is not null && scope is not (None or ReadOnly))
            throw new ArgumentException(
                $"Unknown tool_scope '{scope}'. Expected '{None}' or '{ReadOnly}'.");
        // A tool mode may come with either a scope or a name list.
        if (scope is not null && toolNames is not null)
            throw new ArgumentException(
                "tool_scope and tool_names cannot be combined; send one or the other.");
        return new TurnToolScope(scope, toolNames, toolMode);
    }

    /// <summary>
    /// The turn options this scope sends for a session offered <paramref name="offeredToolNames"/>:
    /// none → no tools; read-only → the offered tools that cannot change anything; a named set or
    /// an offered subset → those of them offered; a tool mode alone passes through. Null when
    /// nothing narrows the turn.
    /// </summary>
    public TurnOptions? Resolve(IReadOnlyList<string>? offeredToolNames, ILogger logger, string sessionId)
    {
        // Precedence: scope, then explicit names, then the offered subset; explicit names win over
        // an offered subset.
        string[]? tools = Scope switch
        {
            None => [],
            ReadOnly => ResolveOffered(offeredToolNames, ReadOnlyToolNames.Contains, logger, sessionId),
            _ when ToolNames is not null => ResolveOffered(offeredToolNames, ToolNames.Contains, logger, sessionId),
            _ when OfferedSubset is not null => ResolveOffered(offeredToolNames, OfferedSubset.Contains, logger, sessionId),
            _ => null,
        };
        // A mode with nothing to narrow still yields options with tools null, which leaves the
        // tool set as it is.
        return tools is null && ToolMode is null ? null : new TurnOptions(tools, ToolMode);
    }

    /// <summary>
    /// Intersects the narrowing with the caller's offer; never offers a tool the
    /// request did not. <b>No offer received means the turn ends toolless</b> —
    /// an absent offer must not widen a turn the caller narrowed on purpose.
    /// </summary>
    private static string[] ResolveOffered(
        IReadOnlyList<string>? offeredToolNames,
        Func<string, bool> allowed,
        ILogger logger,
        string sessionId)
    {
        if (offeredToolNames is null)
        {
            logger.LogWarning(
                "Session {SessionId}: a narrowed turn (read-only, or a host-chosen set) " +
                "was requested before dalradex reported its offered tools — running the turn " +
                "with no tools rather than wider than asked",
                sessionId);
            // Empty rather than null, so the turn runs toolless instead of unnarrowed.
            return [];
        }
        // Keeps the offer's order and drops repeats; offered ReadFile, WriteFile, ReadFile under
        // read-only gives ReadFile once.
        return offeredToolNames.Where(allowed).Distinct(StringComparer.Ordinal).ToArray();
    }
}
