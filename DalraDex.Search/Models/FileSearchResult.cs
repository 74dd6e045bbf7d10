namespace DalraDex.Search.Models;

/// <summary>
/// Represents a result from a file search query.
/// </summary>
/// <param name="FullPath">The full path to the file or directory.</param>
/// <param name="FileName">The name of the file or directory.</param>
/// <param name="Size">The size of the file in bytes (0 for directories).</param>
/// <param name="Modified">The last modification date.</param>
/// <param name="IsDirectory">Whether this result represents a directory.</param>
public sealed record FileSearchResult(
    string FullPath,
    string FileName,
    long Size,
    DateTimeOffset Modified,
    bool IsDirectory);
