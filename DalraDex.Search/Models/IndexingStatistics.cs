namespace DalraDex.Search.Models;

/// <summary>
/// Represents statistics about the current indexing state.
/// </summary>
public sealed record IndexingStatistics
{
    /// <summary>
    /// Gets the total number of indexed files and directories in the database.
    /// </summary>
    public required long TotalIndexedFiles { get; init; }

    /// <summary>
    /// Gets a value indicating whether an indexing operation is currently in progress.
    /// </summary>
    public required bool IsIndexing { get; init; }

    /// <summary>
    /// Gets a value indicating whether filesystem change monitoring is currently active.
    /// </summary>
    public required bool IsMonitoring { get; init; }

    /// <summary>
    /// Gets the type of search engine currently in use.
    /// </summary>
    public required string EngineType { get; init; }

    /// <summary>
    /// Gets the platform of the current operating system.
    /// </summary>
    public required string Platform { get; init; }

    /// <summary>
    /// Gets the size of the database in bytes (null if not available).
    /// </summary>
    public long? DatabaseSizeBytes { get; init; }

    /// <summary>
    /// Gets the date of the most recent indexed file (null if no files indexed).
    /// </summary>
    public DateTimeOffset? LastIndexedAt { get; init; }

    /// <summary>
    /// Gets the capabilities available with the current indexing engine.
    /// </summary>
    public IReadOnlyList<string> Capabilities { get; init; } = [];

    /// <summary>
    /// Gets a value indicating whether the maximum index capacity has been reached.
    /// </summary>
    public bool IndexCapReached { get; init; }

    /// <summary>
    /// Gets the list of configured exclusion patterns that are applied during indexing.
    /// </summary>
    public IReadOnlyList<string> ExcludedPaths { get; init; } = [];
}
