using DalraDex.Search.Models;

namespace DalraDex.Search;

/// <summary>
/// Extends IAsyncDisposable, so owners should release it with await using or DisposeAsync.
/// </summary>
public interface IFileSearchService : IAsyncDisposable
{
    /// <summary>
    /// Streams search hits as they are produced. Hits are not buffered — the service
    /// forwards each match to the caller the moment it's found, so consumers can show
    /// early results while the rest of the query is still running. Breaking out of the
    /// enumeration loop cancels the query.
    /// </summary>
    IAsyncEnumerable<FileSearchResult> SearchAsync(FileSearchQuery query, CancellationToken ct = default);

    /// <summary>
    /// Streams the immediate children of <paramref name="directoryPath"/>. Useful for
    /// lazy tree expansion in UIs that can't afford to wait for the full subtree.
    /// </summary>
    IAsyncEnumerable<FileSearchResult> EnumerateAsync(
        string directoryPath,
        EnumerateOptions? options = null,
        CancellationToken ct = default);

    /// <summary>
    /// Changes observed by the live FileSystemWatcher. Returns immediately if the
    /// service isn't in Monitoring state — polling alone won't surface change events.
    /// </summary>
    /// <param name="since">Keep only changes on or after this point (default: all).</param>
    /// <param name="pathScopes">Keep only changes under one of these directories
    /// (default: whole tree). Case-insensitive path prefixes.</param>
    IAsyncEnumerable<FileChangeEvent> GetRecentChangesAsync(
        TimeSpan? since = null,
        IReadOnlyList<string>? pathScopes = null,
        CancellationToken ct = default);

    /// <summary>
    /// Indexing and monitoring are tracked as separate flags; GetRecentChangesAsync yields nothing
    /// unless IsMonitoring is true.
    /// </summary>
    Task StartIndexingAsync(CancellationToken ct = default);
    Task StopIndexingAsync(CancellationToken ct = default);
    Task<IndexingStatistics> GetStatisticsAsync(CancellationToken ct = default);

    bool IsIndexing { get; }
    bool IsMonitoring { get; }
    /// <summary>
    /// A long, so file totals beyond the int range still fit.
    /// </summary>
    long TotalIndexedFiles { get; }
}
