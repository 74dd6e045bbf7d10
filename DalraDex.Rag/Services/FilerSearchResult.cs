using System;
using System.Collections.Generic;

namespace DalraDex.Rag.Services;

/// <summary>
/// Result of a search operation.
/// </summary>
public sealed class FilerSearchResult
{
    /// <summary>The original query.</summary>
    public string Query { get; init; } = string.Empty;

    /// <summary>Matching chunks.</summary>
    public List<FilerSearchResultItem> Items { get; init; } = new();

    /// <summary>Number of results.</summary>
    public int ResultCount { get; init; }

    /// <summary>Search response time.</summary>
    public TimeSpan Duration { get; init; }

    /// <summary>Whether search succeeded.</summary>
    public bool Success { get; init; }

    /// <summary>Error message if failed.</summary>
    public string? Error { get; init; }

    /// <summary>Actual search strategy used.</summary>
    public string ActualStrategy { get; init; } = "vector";

    /// <summary>
    /// True when this result's served ranking is the cross-encoder output, false for plain
    /// RRF/vector ordering.
    /// </summary>
    public bool Reranked { get; init; }

    /// <summary>
    /// The above-scope candidate — the best-scoring hit of the shadow (wider-scope) query that is OUTSIDE the current search scope;
    /// null when there is none (AboveScopeShadowQuery off, search not scoped, or no outside hit).
    /// </summary>
    public AboveScopeCandidate? AboveScope { get; init; }
}

/// <summary>An above-scope candidate surfaced by the shadow query (best hit outside the current
/// search scope).</summary>
public sealed record AboveScopeCandidate(string SourcePath, string FileName, float Score, string Folder);

/// <summary>
/// A single search result item.
/// </summary>
public sealed record FilerSearchResultItem
{
    /// <summary>Source file path.</summary>
    public string SourcePath { get; init; } = string.Empty;

    /// <summary>File name.</summary>
    public string FileName { get; init; } = string.Empty;

    /// <summary>Chunk content.</summary>
    public string Content { get; init; } = string.Empty;

    /// <summary>Relevance score.</summary>
    public float Score { get; init; }

    /// <summary>Zero-based document order of this chunk.</summary>
    public int ChunkIndex { get; init; }

    /// <summary>Section heading lineage recorded by the producing chunker ([] when not recorded).</summary>
    public IReadOnlyList<string> HeadingPath { get; init; } = Array.Empty<string>();

    /// <summary>Section title (PDF bookmark chain or last heading), null when unknown.</summary>
    public string? SectionTitle { get; init; }

    /// <summary>First source page (1-based, null unknown).</summary>
    public int? StartPage { get; init; }

    /// <summary>Last source page.</summary>
    public int? EndPage { get; init; }

    /// <summary>Chunk content family ("text", "table", ...), null unknown.</summary>
    public string? ContentType { get; init; }

    /// <summary>Exact term matched in this chunk, so the UI can render the matched span. Null for
    /// plain queries.</summary>
    public string? ExactTerm { get; init; }
}
