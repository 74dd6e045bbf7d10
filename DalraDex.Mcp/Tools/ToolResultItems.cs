namespace DalraDex.Mcp.Tools;

/// <summary>One search_knowledge hit.</summary>
public sealed class SearchResultItem
{
    /// <summary>
    /// Strings default to empty, not null, so an unset field serializes as "" in the tool result.
    /// </summary>
    public string SourcePath { get; init; } = string.Empty;
    public string FileName { get; init; } = string.Empty;
    public string Content { get; init; } = string.Empty;
    public float Score { get; init; }
    public int ChunkIndex { get; init; }
    public string? ContentType { get; init; }
    public string? SectionTitle { get; init; }
    /// <summary>The chunk's headings joined with " > ", absent when it has none.</summary>
    public string? HeadingPath { get; init; }
    /// <summary>
    /// StartPage and EndPage are each nullable on their own, and nothing here requires both to be
    /// set together.
    /// </summary>
    public int? StartPage { get; init; }
    public int? EndPage { get; init; }
    public string? ExactTerm { get; init; }
}

/// <summary>A better match outside the searched scope, with a note on how to widen it.</summary>
public sealed class AboveScopeHint
{
    public string SourcePath { get; init; } = string.Empty;
    public string FileName { get; init; } = string.Empty;
    public float Score { get; init; }
    public string Folder { get; init; } = string.Empty;
    public string Note { get; init; } = string.Empty;
}

/// <summary>One vault entry in list_memorized.</summary>
public sealed class MemorizedFileInfo
{
    public string SourcePath { get; init; } = string.Empty;
    public string FileName { get; init; } = string.Empty;
    /// <summary>
    /// Counted into get_vault_stats' TotalChunks and vector size.
    /// </summary>
    public int ChunkCount { get; init; }
    public string Stage { get; init; } = string.Empty;
    public string SyncStatus { get; init; } = string.Empty;
    /// <summary>
    /// A null dimension adds zero bytes to get_vault_stats' VectorSizeBytes.
    /// </summary>
    public int? EmbeddedDimension { get; init; }
    /// <summary>Failure classification, present only for an entry in the Error stage.</summary>
    public string? Code { get; init; }
}

/// <summary>MCP tool result for memorize_files.</summary>
public sealed class MemorizeFilesResult
{
    /// <summary>
    /// In memorize_files, true means the batch ran, not that every file was memorized. Read
    /// FailedCount for that.
    /// </summary>
    public bool Success { get; init; }
    public string? Error { get; init; }
    /// <summary>
    /// In a batch that ran, SuccessCount + FailedCount equals TotalCount, with refused paths
    /// counted as failed. A batch over the size limit leaves all three at zero.
    /// </summary>
    public int TotalCount { get; init; }
    public int SuccessCount { get; init; }
    public int FailedCount { get; init; }
    /// <summary>
    /// Holds one row per input path, in input order.
    /// </summary>
    public List<MemorizeFilesItem> Items { get; init; } = [];
}

/// <summary>One file of a memorize_directory run.</summary>
public sealed class DirectoryMemorizeItem
{
    public string FilePath { get; init; } = string.Empty;
    public bool Success { get; init; }
    public string? Error { get; init; }
}

/// <summary>One generated question-answer pair.</summary>
public sealed class QAResultItem
{
    public string Question { get; init; } = string.Empty;
    public string Answer { get; init; } = string.Empty;
    public string? SourceId { get; init; }
    /// <summary>
    /// Each score can be absent independently of the others.
    /// </summary>
    public double? Faithfulness { get; init; }
    public double? Relevancy { get; init; }
    public double? Answerability { get; init; }
}
