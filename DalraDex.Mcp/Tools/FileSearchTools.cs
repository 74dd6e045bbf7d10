using System.ComponentModel;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using DalraDex.IO;
using DalraDex.Mcp.Endpoints;
using DalraDex.Rag.Services;
using DalraDex.Search;
using DalraDex.Search.Models;
using DalraDex.Security;
using ModelContextProtocol.Server;

namespace DalraDex.Mcp.Tools;

/// <summary>
/// MCP Tools for file system search and monitoring operations.
/// </summary>
[McpServerToolType]
public sealed class FileSearchTools
{
    private readonly IFileSearchService _searchService;
    private readonly IKnowledgeBaseFiles _knowledgeBase;
    private readonly ScopeWalkOptions _walkOptions;

    /// <summary>The engine a memorized-vault search ran on, reported in <see cref="FindFilesResult.Engine"/>.</summary>
    public const string KnowledgeBaseEngine = "KnowledgeBase";

    /// <summary>The engine a search that walks the disk ran on, reported in <see cref="FindFilesResult.Engine"/>.</summary>
    public const string ScopeWalkEngine = "ScopeWalk";

    /// <summary>
    /// Initializes a new instance of the <see cref="FileSearchTools"/> class.
    /// </summary>
    /// <param name="searchService">The file search service.</param>
    /// <param name="knowledgeBase">The knowledge base, searched directly when <c>useVaultScope</c> is on, because
    /// its contents are the whole point of that scope and live outside the index.</param>
    /// <param name="walkOptions">Bounds for the walk a scoped search falls back to when the index cannot answer for its scope.</param>
    public FileSearchTools(
        IFileSearchService searchService,
        IKnowledgeBaseFiles knowledgeBase,
        ScopeWalkOptions? walkOptions = null)
    {
        _searchService = searchService;
        _knowledgeBase = knowledgeBase;
        // Without injected bounds, the fallback walk uses the library defaults.
        _walkOptions = walkOptions ?? ScopeWalkOptions.Default;
    }

    /// <summary>
    /// Every search path (vault, disk walk, index) ends in this projection, so all three engines
    /// return items of the same shape.
    /// </summary>
    private static FindFilesItem ToItem(FileSearchResult result) => new()
    {
        FullPath = result.FullPath,
        FileName = result.FileName,
        Size = result.Size,
        Modified = result.Modified,
        IsDirectory = result.IsDirectory
    };

    /// <summary>
    /// Search for files and directories by name, extension, size, or date.
    /// </summary>
    /// <param name="query">Search text (file name pattern, regex, or glob).</param>
    /// <param name="useRegex">Whether to interpret the query as a regular expression.</param>
    /// <param name="caseSensitive">Whether the search is case-sensitive.</param>
    /// <param name="basePath">Optional single base path to scope the search.</param>
    /// <param name="searchLocations">Optional JSON array of paths to scope the search (multi-location).</param>
    /// <param name="useVaultScope">Search the knowledge base itself — the memorized files — instead of folders;
    /// <paramref name="basePath"/>, <paramref name="searchLocations"/> and <paramref name="includeSubdirectories"/> do not apply, since the set is every file
    /// <c>ingest_file</c> has read. Defaults to <c>false</c>; when true the result's <see cref="FindFilesResult.Engine"/> is
    /// <see cref="KnowledgeBaseEngine"/>, so a hit here says a file was memorized, not that the disk has it.</param>
    /// <param name="extensions">Comma-separated list of file extensions to filter (e.g. ".pdf,.docx,.md").</param>
    /// <param name="minSize">Minimum file size in bytes.</param>
    /// <param name="maxSize">Maximum file size in bytes.</param>
    /// <param name="modifiedAfter">ISO 8601 date string, only files modified after this date.</param>
    /// <param name="modifiedBefore">ISO 8601 date string, only files modified before this date.</param>
    /// <param name="includeDirectories">Whether to include directories in the results.</param>
    /// <param name="includeSubdirectories">Descend into subdirectories of the scope; <c>false</c> searches only its immediate children.</param>
    /// <param name="maxResults">Maximum number of results to return.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>List of matching files and directories with metadata.</returns>
    [McpServerTool(Name = "find_files")]
    [Description("Search for files and directories by name, extension, size, or date across the indexed filesystem. " +
                 "Supports regex, glob patterns, and date/size filters. When the index is partial the result says so " +
                 "(indexPartial, notice): then an empty or short result means not found in the index, not that the file does not exist. " +
                 "A search scoped to a folder (basePath, searchLocations) looks through that folder itself when the index " +
                 "cannot answer for it; a folder that does not exist is an error, not an empty result.")]
    public async Task<FindFilesResult> FindFiles(
        [Description("Search text (file name pattern, regex, or glob). Can be empty when scope is provided.")] string? query = null,
        [Description("Treat query as a regular expression (default: false)")] bool useRegex = false,
        [Description("Case-sensitive matching (default: false)")] bool caseSensitive = false,
        [Description("Base directory path to scope the search (optional)")] string? basePath = null,
        [Description("Multiple base directory paths to search across, JSON array (optional, mutually exclusive with basePath)")] string? searchLocations = null,
        [Description("When true, search only the files in the knowledge base (memorized files) instead of folders; " +
                     "basePath, searchLocations and includeSubdirectories do not apply (default: false)")] bool useVaultScope = false,
        [Description("Comma-separated file extensions to filter, e.g. '.pdf,.docx,.md' (optional)")] string? extensions = null,
        [Description("Minimum file size in bytes (optional)")] long? minSize = null,
        [Description("Maximum file size in bytes (optional)")] long? maxSize = null,
        [Description("Only files modified after this ISO 8601 date, e.g. '2025-01-01' (optional)")] string? modifiedAfter = null,
        [Description("Only files modified before this ISO 8601 date, e.g. '2025-12-31' (optional)")] string? modifiedBefore = null,
        [Description("Include directories in results (default: false)")] bool includeDirectories = false,
        [Description("Descend into subdirectories of the scope; when false only its immediate children are searched (default: true)")] bool includeSubdirectories = true,
        [Description("Maximum results to return (default: 100)")] int maxResults = 100,
        CancellationToken cancellationToken = default)
    {
        // Parse extensions
        IReadOnlyList<string>? extensionList = null;
        // A blank or whitespace-only extensions string means no extension filter. A null from
        // FilePatternList stays null rather than becoming an empty list.
        if (!string.IsNullOrWhiteSpace(extensions))
        {
            extensionList = FilePatternList.Extensions(extensions)?.ToList();
        }

        // Parse dates
        DateTimeOffset? modifiedAfterDt = ParseDateTimeOffset(modifiedAfter);
        // An unparsable date becomes null, so that filter is dropped rather than reported as an
        // error.
        DateTimeOffset? modifiedBeforeDt = ParseDateTimeOffset(modifiedBefore);

        // Parse searchLocations JSON
        IReadOnlyList<string>? locationList = null;
        // searchLocations is ignored under vault scope. Malformed JSON fails the call before any
        // search runs. A JSON literal null deserializes to null, which falls back to basePath.
        if (!useVaultScope && !string.IsNullOrWhiteSpace(searchLocations))
        {
            try
            {
                locationList = JsonSerializer.Deserialize<List<string>>(searchLocations);
            }
            catch
            {
                return new FindFilesResult
                {
                    Success = false,
                    Error = "Invalid searchLocations format. Expected JSON array of paths."
                };
            }
        }

        // A search scoped to a system or user-profile folder crawls through off-limits paths on disk.
        if (!useVaultScope && !string.IsNullOrWhiteSpace(basePath) && PathDenylist.IsSystemPath(basePath))
        {
            // The denylist check runs before the existence check, so a system folder is refused
            // even when it exists.
            return new FindFilesResult
            {
                Success = false,
                Error = $"Refusing to search '{basePath}': system path is off-limits"
            };
        }
        // Every location is checked, and the first denied one fails the whole request rather than
        // being skipped.
        if (locationList is not null)
        {
            foreach (var location in locationList)
            {
                if (PathDenylist.IsSystemPath(location))
                {
                    return new FindFilesResult
                    {
                        Success = false,
                        Error = $"Refusing to search '{location}': system path is off-limits"
                    };
                }
            }
        }

        if (!useVaultScope)
        {
            // When both are given, locationList wins over basePath. With neither, scopes is empty,
            // ScopeProblem returns null and the search is unscoped.
            var scopes = locationList
                ?? (string.IsNullOrWhiteSpace(basePath) ? [] : new[] { basePath });

            // A missing folder is turned into an error here, so the caller never mistakes it for
            // an empty result.
            var scopeProblem = ScopeProblem(scopes);
            if (scopeProblem is not null)
            {
                return new FindFilesResult { Success = false, Error = scopeProblem };
            }
        }

        // BasePath is cleared when locations are present, so the search service never receives
        // both scopes at once.
        var searchQuery = new FileSearchQuery
        {
            SearchText = query ?? string.Empty,
            UseRegex = useRegex,
            CaseSensitive = caseSensitive,
            BasePath = locationList is not null ? null : basePath,
            SearchLocations = locationList,
            Extensions = extensionList,
            MinSize = minSize,
            MaxSize = maxSize,
            ModifiedAfter = modifiedAfterDt,
            ModifiedBefore = modifiedBeforeDt,
            IncludeDirectories = includeDirectories,
            IncludeSubdirectories = includeSubdirectories,
            MaxResults = maxResults
        };

        // Timing starts after argument parsing and validation, so SearchTimeMs covers only the
        // search itself.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var items = new List<FindFilesItem>();
        IndexingStatistics? indexStats = null;

        if (useVaultScope)
        {
            // The knowledge base is a flat list of files an application chose to memorize, and none of them need
            // to sit under the indexed roots — so it is matched by name here rather than through the index, which
            // knows nothing of it.
            var pattern = FileNameMatcher.BuildPattern(searchQuery.SearchText, useRegex, caseSensitive);
            // The vault list comes from the knowledge base and is not filtered by basePath,
            // searchLocations or includeSubdirectories.
            var vaultPaths = await _knowledgeBase.ListFilePathsAsync(cancellationToken).ConfigureAwait(false);

            foreach (var path in vaultPaths)
            {
                // Cancellation is checked per path, because each path costs a File.Exists call on
                // disk.
                cancellationToken.ThrowIfCancellationRequested();
                if (!File.Exists(path))
                {
                    // Memorized then deleted: skipped rather than reported as a hit.
                    continue;
                }

                // Match returns null for a path that fails the name pattern or any other filter in
                // searchQuery.
                var result = FileNameMatcher.Match(path, searchQuery, pattern);
                if (result is null)
                {
                    continue;
                }

                items.Add(ToItem(result));
                // The cap is applied in this loop because the vault branch never passes
                // searchQuery through the search service.
                if (items.Count >= maxResults)
                {
                    break;
                }
            }
        }
        else
        {
            // The statistics are read once and reused for the scope decision, the Engine value and
            // the partial-index notice.
            indexStats = await _searchService.GetStatisticsAsync(cancellationToken).ConfigureAwait(false);

            var scoped = locationList is not null || !string.IsNullOrWhiteSpace(basePath);
            // basePath is non-blank here whenever locationList is null, because scoped was
            // computed from exactly those two values.
            if (scoped && !IndexAnswersAScope(indexStats, locationList ?? [basePath!]))
            {
                // The index cannot answer for this scope on its own - it walked its cap, or it has no record of
                // watching the folder at all. Look through the folder itself, so a missing file there is a real
                // answer rather than an artifact of how much of the disk the index reached.
                var progress = new ScopeWalkProgress();
                try
                {
                    // ToList drains the synchronous walk on a pool thread, so the disk walk does
                    // not block the calling context. The same token also cancels the walk itself.
                    var walked = await Task.Run(
                        () => ScopeWalker.Enumerate(searchQuery, _walkOptions, progress, cancellationToken).ToList(),
                        cancellationToken).ConfigureAwait(false);
                    items.AddRange(walked.Select(ToItem));
                }
                catch (ArgumentException ex)
                {
                    return new FindFilesResult { Success = false, Error = $"Invalid search pattern: {ex.Message}" };
                }

                sw.Stop();
                // This path returns early with its own Engine. IndexPartial stays false because
                // the index was not consulted.
                return new FindFilesResult
                {
                    Success = true,
                    Query = query,
                    ResultCount = items.Count,
                    Items = items,
                    SearchTimeMs = sw.ElapsedMilliseconds,
                    Engine = ScopeWalkEngine,
                    EntriesVisited = progress.EntriesVisited,
                    WalkStoppedEarly = progress.Truncated,
                    Notice = progress.Truncated ? WalkStoppedNotice(progress) : null
                };
            }

            // No cap is applied in this loop. MaxResults travels inside searchQuery to the
            // service.
            await foreach (var result in _searchService.SearchAsync(searchQuery, cancellationToken))
            {
                items.Add(ToItem(result));
            }
        }

        sw.Stop();

        // indexStats is always set outside vault scope because it is assigned before either index
        // path runs.
        var engine = useVaultScope ? KnowledgeBaseEngine : indexStats!.EngineType;
        // Only an index search can be partial. Vault and walk results never carry this flag.
        var indexPartial = useVaultScope is false && indexStats is not null && indexStats.IndexCapReached;
        return new FindFilesResult
        {
            Success = true,
            Query = query,
            ResultCount = items.Count,
            Items = items,
            SearchTimeMs = sw.ElapsedMilliseconds,
            Engine = engine,
            IndexPartial = indexPartial,
            Notice = indexPartial ? PartialIndexNotice(indexStats!) : null
        };
    }

    /// <summary>
    /// Whether the index can answer for a scoped search, including one over a folder that does not exist yet.
    /// The standard engine records every watch, so it never needs the fallback walk; anything else answers only
    /// once its initial scan completed — mid-scan, a folder it has not reached reads as empty. No engine answers
    /// for a scope in a folder it excludes.
    /// </summary>
    internal static bool IndexAnswersAScope(IndexingStatistics stats, IEnumerable<string> scopes) =>
        !scopes.Any(scope => stats.ExcludedPaths.Any(excluded => VolumePath.Same(scope, excluded) || VolumePath.IsUnder(scope, excluded)))
        && (stats.EngineType == "Standard"
        || (stats is not null && !stats.IndexCapReached && !stats.IsIndexing && stats.IsMonitoring));

    /// <summary>
    /// Returns the message for the first scope that is not an existing directory, telling a file
    /// apart from a missing path. An empty scope list yields null.
    /// </summary>
    private static string? ScopeProblem(IEnumerable<string> scopes)
    {
        foreach (var scope in scopes)
        {
            if (!Directory.Exists(scope))
            {
                return File.Exists(scope)
                    ? $"'{scope}' is a file, not a folder: name its folder as basePath, or read the file."
                    : $"'{scope}' does not exist: check the spelling of the folder, or list its parent to see what is there.";
            }
        }

        return null;
    }

    private static string WalkStoppedNotice(ScopeWalkProgress progress)
    {
        // Any stop reason other than TimeLimit is reported as the entry limit.
        var why = progress.Stopped == ScopeWalkStop.TimeLimit ? "time limit" : "entry limit";
        // Invariant formatting keeps the count culture-independent, e.g. 12345 entries reads
        // "12,345 entries" on every server.
        return FormattableString.Invariant($"The search of this folder stopped after {progress.EntriesVisited:N0} entries ({why}): ") +
               "files further in were not looked at, so a result without the file means it was not found " +
               "among what was looked at. Name a narrower folder to search the rest.";
    }

    /// <summary>
    /// What to say when a search ran on an index that had stopped partway. An empty result from such an index is
    /// not a result: the file may be sitting past where the index stopped reading.
    /// </summary>
    internal static string PartialIndexNotice(IndexingStatistics stats)
    {
        // For example, 250000 indexed files reads "(250,000 files)" regardless of the server
        // culture.
        var notice = FormattableString.Invariant($"This search read a partial index: it stopped at its size limit ({stats.TotalIndexedFiles:N0} files), so files outside it are not searched. ") +
                     "A result without the file means it was not found in the index, not that it does not exist.";

        // The monitoring remark is added only inside the partial-index notice, never on its own.
        if (!stats.IsMonitoring)
        {
            notice += " Changes are not being watched, so results do not reflect files created or changed since the last scan.";
        }

        return notice;
    }

    /// <summary>
    /// Get recently changed files detected by filesystem monitoring.
    /// </summary>
    /// <param name="minutes">Time window in minutes (default 60).</param>
    /// <param name="pathScope">Single directory path to scope changes (backward compatible).</param>
    /// <param name="pathScopes">JSON array of directory paths to scope changes (multi-directory).</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>List of recent file change events.</returns>
    [McpServerTool(Name = "get_file_changes")]
    [Description("Get recently changed files detected by filesystem monitoring. " +
                 "Returns created, modified, deleted, and renamed files within the specified time window.")]
    public async Task<GetFileChangesResult> GetFileChanges(
        [Description("Time window in minutes to look back for changes (default: 60)")] int minutes = 60,
        [Description("Optional directory path to scope changes (e.g., 'C:/projects/')")] string? pathScope = null,
        [Description("Optional directory paths to scope changes, JSON array (optional)")] string? pathScopes = null,
        CancellationToken cancellationToken = default)
    {
        // Parse multi-scope JSON or single scope
        IReadOnlyList<string>? scopeList = null;
        // pathScopes takes precedence. If both are given, pathScope is ignored for filtering but
        // still echoed back in PathScope.
        if (!string.IsNullOrWhiteSpace(pathScopes))
        {
            try
            {
                scopeList = JsonSerializer.Deserialize<List<string>>(pathScopes);
            }
            catch
            {
                // Malformed pathScopes fails before monitoring is queried, and returns no changes
                // and no error text.
                return new GetFileChangesResult
                {
                    Success = false,
                    Minutes = minutes,
                    PathScope = pathScope,
                    IsMonitoring = _searchService.IsMonitoring,
                    Changes = []
                };
            }
        }
        else if (!string.IsNullOrWhiteSpace(pathScope))
        {
            // A lone pathScope is wrapped in a list. With neither argument, a null scope list is
            // passed to the service.
            scopeList = [pathScope];
        }

        // minutes maps directly to the look-back window, e.g. 90 gives 01:30:00.
        var timeSpan = TimeSpan.FromMinutes(minutes);
        var changes = new List<FileChangeItem>();

        await foreach (var change in _searchService.GetRecentChangesAsync(timeSpan, scopeList, cancellationToken))
        {
            changes.Add(new FileChangeItem
            {
                FullPath = change.FullPath,
                ChangeType = change.ChangeType.ToString(),
                DetectedAt = change.DetectedAt
            });
        }

        return new GetFileChangesResult
        {
            Success = true,
            Minutes = minutes,
            PathScope = pathScope,
            ChangeCount = changes.Count,
            Changes = changes,
            IsMonitoring = _searchService.IsMonitoring
        };
    }

    /// <summary>
    /// Get current filesystem search index statistics.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Search index statistics including file count, engine type, and capabilities.</returns>
    [McpServerTool(Name = "get_search_index_stats")]
    [Description("Get current filesystem search index statistics including total indexed files, " +
                 "engine type, platform, and monitoring status.")]
    public async Task<SearchIndexStatsResult> GetSearchIndexStats(
        CancellationToken cancellationToken = default)
    {
        var stats = await _searchService.GetStatisticsAsync(cancellationToken).ConfigureAwait(false);
        return new SearchIndexStatsResult
        {
            Success = true,
            TotalIndexedFiles = stats.TotalIndexedFiles,
            IsIndexing = stats.IsIndexing,
            IsMonitoring = stats.IsMonitoring,
            EngineType = stats.EngineType,
            Platform = stats.Platform,
            DatabaseSizeBytes = stats.DatabaseSizeBytes,
            LastIndexedAt = stats.LastIndexedAt,
            Capabilities = stats.Capabilities.ToList(),
            IndexCapReached = stats.IndexCapReached,
            ExcludedPaths = stats.ExcludedPaths.ToList()
        };
    }

    /// <summary>
    /// Rebuild the filesystem search index.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Result indicating the rebuild operation was initiated.</returns>
    [McpServerTool(Name = "rebuild_search_index")]
    [Description("Rebuild the filesystem search index. Stops the current indexer, then restarts it to perform a fresh scan.")]
    public async Task<RebuildSearchIndexResult> RebuildSearchIndex(
        CancellationToken cancellationToken = default)
    {
        try
        {
            // The order matters: stop first, then start. A failure in either call becomes
            // Success=false. If the start fails, the stop has already taken effect.
            await _searchService.StopIndexingAsync(cancellationToken).ConfigureAwait(false);
            await _searchService.StartIndexingAsync(cancellationToken).ConfigureAwait(false);

            return new RebuildSearchIndexResult
            {
                Success = true,
                Message = "Search index rebuild started successfully."
            };
        }
        catch (Exception ex)
        {
            return new RebuildSearchIndexResult
            {
                Success = false,
                Error = $"Failed to rebuild search index: {ex.Message}"
            };
        }
    }

    private static DateTimeOffset? ParseDateTimeOffset(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // Parsing uses the invariant culture. A date without an offset, such as "2025-01-01",
        // takes the server's local offset.
        return DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var result)
            ? result
            : null;
    }
}

#region Result Types

/// <summary>
/// Result of a file search operation.
/// </summary>
public sealed class FindFilesResult
{
    public bool Success { get; init; }
    public string? Query { get; init; }
    /// <summary>
    /// In every success path this equals Items.Count.
    /// </summary>
    public int ResultCount { get; init; }
    public List<FindFilesItem> Items { get; init; } = [];
    public long SearchTimeMs { get; init; }
    /// <summary>
    /// One of KnowledgeBaseEngine, ScopeWalkEngine, or the index's own EngineType string.
    /// </summary>
    public string? Engine { get; init; }
    public string? Error { get; init; }

    /// <summary>
    /// <c>true</c> when the index stopped reading at its size cap, so a result without the file does not
    /// mean the file does not exist. See <see cref="Notice"/>.
    /// </summary>
    public bool IndexPartial { get; init; }

    /// <summary>
    /// What to say about the scope of the result: not an error, but not a complete search either.
    /// <c>null</c> when the search covered what it was asked to cover.
    /// </summary>
    public string? Notice { get; init; }

    /// <summary>
    /// How many entries a fallback walk of the disk examined before it stopped, set when this search did not
    /// run through the index at all. <c>null</c> for an indexed search, where no such count exists.
    /// </summary>
    public long? EntriesVisited { get; init; }

    /// <summary>
    /// <c>true</c> when a fallback walk of the disk was cut short by its entry or time limit rather than
    /// finishing: a result without the file then says only that it was not found among what was looked at.
    /// </summary>
    public bool WalkStoppedEarly { get; init; }
}

/// <summary>
/// A single file or directory entry in search results.
/// </summary>
public sealed class FindFilesItem
{
    public string FullPath { get; init; } = string.Empty;
    public string FileName { get; init; } = string.Empty;
    public long Size { get; init; }
    public DateTimeOffset Modified { get; init; }
    public bool IsDirectory { get; init; }
}

/// <summary>
/// Result of a filesystem changes query.
/// </summary>
public sealed class GetFileChangesResult
{
    public bool Success { get; init; }
    public int Minutes { get; init; }
    public string? PathScope { get; init; }
    public int ChangeCount { get; init; }
    public List<FileChangeItem> Changes { get; init; } = [];
    public bool IsMonitoring { get; init; }
}

/// <summary>
/// A recorded filesystem change event.
/// </summary>
public sealed class FileChangeItem
{
    public string FullPath { get; init; } = string.Empty;
    public string ChangeType { get; init; } = string.Empty;
    public DateTimeOffset DetectedAt { get; init; }
}

/// <summary>
/// Result of a search index statistics query.
/// </summary>
public sealed class SearchIndexStatsResult
{
    public bool Success { get; init; }
    public long TotalIndexedFiles { get; init; }
    public bool IsIndexing { get; init; }
    public bool IsMonitoring { get; init; }
    public string EngineType { get; init; } = string.Empty;
    public string Platform { get; init; } = string.Empty;
    public long? DatabaseSizeBytes { get; init; }
    public DateTimeOffset? LastIndexedAt { get; init; }
    public List<string> Capabilities { get; init; } = [];
    public bool IndexCapReached { get; init; }
    public List<string> ExcludedPaths { get; init; } = [];
}

/// <summary>
/// Result of an index rebuild operation.
/// </summary>
public sealed class RebuildSearchIndexResult
{
    public bool Success { get; init; }
    public string? Message { get; init; }
    public string? Error { get; init; }
}

#endregion
