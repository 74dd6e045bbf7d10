using MelnoTro.Host.Protocol;

namespace DalraDex.Mcp.Sessions;

/// <summary>One source behind an answer or a search, for the references panel.</summary>
public record ReferenceSource(string Id, string Title, string Path, float ScorePct, string? Snippet, string? Scope);

/// <summary>The sources a turn's answer or search rests on, the scope it ran under, and how the retrieval went.</summary>
public record ReferenceEvent(IReadOnlyList<ReferenceSource> Sources, string? PathScope, string Status) : ServerEvent
{
    /// <summary>Every status a reference event carries.</summary>
    public static readonly IReadOnlyList<string> Statuses = ["ok", "empty", "nothing_relevant", "timeout", "error"];
}

/// <summary>The title the host gave a session.</summary>
public record TitleEvent(string Title) : ServerEvent;
