using System;
using System.Collections.Generic;
using System.Linq;

namespace DalraDex.Mcp.Tools;

/// <summary>
/// MCP tool result for search_knowledge operation.
/// </summary>
public sealed class SearchKnowledgeResult
{
    public bool Success { get; init; }
    public string Query { get; init; } = string.Empty;
    public List<SearchResultItem> Results { get; init; } = [];
    public int ResultCount { get; init; }
    /// <summary>The score strategy that actually ran.</summary>
    public string ActualStrategy { get; init; } = "vector";
    public string? Error { get; init; }
    /// <summary>True when the reranker reorder ran for this query; false when it was skipped.</summary>
    public bool Reranked { get; init; }
    public bool RelevanceFloorApplied { get; init; }
    public bool NothingRelevant { get; init; }
    public AboveScopeHint? AboveScope { get; init; }
}

/// <summary>
/// MCP tool result for document_sections operation.
/// </summary>
public sealed class DocumentSectionsResult
{
    /// <summary>
    /// Upper bound on entries per page; callers continue from NextStartIndex.
    /// </summary>
    public const int PageSize = 40;

    public bool Success { get; init; }
    public string? FilePath { get; init; }
    public int TotalChars { get; init; }
    public int TotalSections { get; init; }
    /// <summary>
    /// The <c>startIndex</c> for the next page, or null when this
    /// page reaches the end of the document's sections.
    /// </summary>
    public int? NextStartIndex { get; init; }
    public List<DocumentSectionEntry> Sections { get; init; } = [];
    public string? Error { get; init; }

    /// <summary>
    /// Builds one page of sections starting at <paramref name="startIndex"/>.
    /// </summary>
    public static DocumentSectionsResult Page(
        string? filePath,
        IReadOnlyList<(int Index, int Level, string Title, int Offset, int Length)> sections,
        int totalChars,
        string? error,
        int startIndex)
    {
        // Skip treats a negative count as zero, so without this check a negative index would
        // quietly return the first page instead of an error.
        if (startIndex < 0)
        {
            return new DocumentSectionsResult
            {
                Success = false,
                FilePath = filePath,
                TotalChars = totalChars,
                TotalSections = sections.Count,
                Error = "startIndex must be 0 or more.",
            };
        }

        List<(int Index, int Level, string Title, int Offset, int Length)> page =
            sections.Skip(startIndex).Take(PageSize).ToList();
        // With 95 sections, start 40 gives 40 entries and next 80; start 80 gives 15 entries and
        // next 95, which equals the count, so NextStartIndex is null.
        int nextStart = startIndex + page.Count;
        return new DocumentSectionsResult
        {
            Success = error is null,
            FilePath = filePath,
            TotalChars = totalChars,
            TotalSections = sections.Count,
            NextStartIndex = page.Count > 0 && nextStart < sections.Count ? nextStart : null,
            Sections = page.Select(x => new DocumentSectionEntry
            {
                Index = x.Index,
                Level = x.Level,
                Title = DocumentSectionEntry.ClipTitle(x.Title),
                Offset = x.Offset,
                Length = x.Length,
            }).ToList(),
            Error = error,
        };
    }
}

public sealed class DocumentSectionEntry
{
    public const int TitleMaxChars = 80;

    /// <summary>
    /// Clips a long section title to <see cref="TitleMaxChars"/> characters,
    /// ending it with an ellipsis. <see cref="Offset"/> and
    /// <see cref="Length"/> let a caller read the full heading directly if it
    /// needs it.
    /// </summary>
    public static string ClipTitle(string title) =>
        title.Length <= TitleMaxChars ? title : string.Concat(title.AsSpan(0, TitleMaxChars - 1).TrimEnd(), "…");

    public int Index { get; init; }
    public int Level { get; init; }
    public string Title { get; init; } = "";
    public int Offset { get; init; }
    public int Length { get; init; }
}

/// <summary>
/// MCP tool result for similar_documents operation.
/// </summary>
public sealed class SimilarDocumentsResult
{
    public bool Success { get; init; }
    public string? FilePath { get; init; }
    public List<SimilarDocument> Documents { get; init; } = [];
    public string? Error { get; init; }
}

/// <summary>
/// A similar document found via centroid comparison.
/// </summary>
public sealed class SimilarDocument
{
    public required string FilePath { get; init; }
    public required string FileName { get; init; }
    public float Score { get; init; }
}

/// <summary>
/// MCP tool result for document_outline operation.
/// </summary>
public sealed class DocumentOutlineResult
{
    public bool Success { get; init; }
    public string? FilePath { get; init; }
    public string? FileName { get; init; }
    public List<DocumentSection> Sections { get; init; } = [];
    public int ChunkCount { get; init; }
    public string? Error { get; init; }
}

/// <summary>
/// A section discovered from document structure.
/// </summary>
public sealed class DocumentSection
{
    public string? SectionTitle { get; init; }
    public int HierarchyLevel { get; init; }
    public string? HeadingPath { get; init; }
    public int StartChunkIndex { get; init; }
    public int ChunkCount { get; set; }
    public int? StartPage { get; init; }
}
