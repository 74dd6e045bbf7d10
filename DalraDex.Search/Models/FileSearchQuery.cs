namespace DalraDex.Search.Models;

/// <summary>
/// Represents a query for searching files in the index.
/// </summary>
public sealed record FileSearchQuery
{
    /// <summary>
    /// Gets the search text to match against file names and paths.
    /// </summary>
    public string SearchText { get; init; } = "";

    /// <summary>
    /// Gets a value indicating whether the search text should be treated as a regular expression.
    /// </summary>
    public bool UseRegex { get; init; }

    /// <summary>
    /// Gets a value indicating whether the search should be case-sensitive.
    /// </summary>
    public bool CaseSensitive { get; init; }

    /// <summary>
    /// Gets a value indicating whether to search only file names (not full paths).
    /// </summary>
    public bool FileNameOnly { get; init; } = true;

    /// <summary>
    /// Gets the base directory path to restrict the search to.
    /// If null or empty, searches the entire indexed database.
    /// </summary>
    public string? BasePath { get; init; }

    /// <summary>
    /// Gets the collection of directory paths to include in the search.
    /// If null or empty, searches the entire indexed database (or BasePath if specified).
    /// </summary>
    public IReadOnlyList<string>? SearchLocations { get; init; }

    /// <summary>
    /// Gets the file extensions to filter by (e.g., "txt", "json").
    /// </summary>
    public IReadOnlyList<string>? Extensions { get; init; }

    /// <summary>
    /// Gets the minimum file size in bytes to filter by.
    /// </summary>
    public long? MinSize { get; init; }

    /// <summary>
    /// Gets the maximum file size in bytes to filter by.
    /// </summary>
    public long? MaxSize { get; init; }

    /// <summary>
    /// Gets the earliest modification date to filter by.
    /// </summary>
    public DateTimeOffset? ModifiedAfter { get; init; }

    /// <summary>
    /// Gets the latest modification date to filter by.
    /// </summary>
    public DateTimeOffset? ModifiedBefore { get; init; }

    /// <summary>
    /// Gets a value indicating whether to include directory entries in the search results.
    /// </summary>
    public bool IncludeDirectories { get; init; }

    /// <summary>
    /// Gets a value indicating whether to search within subdirectories of the base path.
    /// </summary>
    public bool IncludeSubdirectories { get; init; } = true;

    /// <summary>
    /// Gets the maximum number of results to return from the search.
    /// </summary>
    public int MaxResults { get; init; } = 100;
}
