// A small replacement of the FastFind package, which no registry here serves: only the members Filer calls.
using FastFind.Models;

namespace FastFind.Interfaces;

/// <summary>
/// A file-name index over a set of roots: a background walk fills it, and, when monitoring is on,
/// file-system change events keep it current and are raised through <see cref="FileChanged"/>.
/// </summary>
public interface ISearchEngine : IDisposable
{
    event EventHandler<FileChangeEventArgs>? FileChanged;

    /// <summary>True while a walk of the roots is filling the index.</summary>
    bool IsIndexing { get; }

    /// <summary>True while change events keep the index current.</summary>
    bool IsMonitoring { get; }

    /// <summary>Files and directories in the index.</summary>
    long TotalIndexedFiles { get; }

    Task<SearchResult> SearchAsync(SearchQuery query, CancellationToken cancellationToken = default);

    /// <summary>Starts over: clears the index, starts monitoring and a walk of the roots, and returns once the walk is under way.</summary>
    Task StartIndexingAsync(IndexingOptions options, CancellationToken cancellationToken = default);

    /// <summary>Ends the walk and the monitoring; the index keeps what it holds.</summary>
    Task StopIndexingAsync(CancellationToken cancellationToken = default);

    Task<IndexingStatistics> GetIndexingStatisticsAsync(CancellationToken cancellationToken = default);
}
