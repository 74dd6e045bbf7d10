/*
 * Adapts a FastFind search engine to the application's file search contract. SearchAsync and
 * EnumerateAsync convert the caller's options into an engine SearchQuery, run the engine search
 * and stream each engine item back as a FileSearchResult. The constructor subscribes to the
 * engine's FileChanged event, whose handler fills a bounded queue that GetRecentChangesAsync
 * filters by time and path prefix. StartIndexingAsync gets roots from the root provider and merges
 * them with configured options, and GetStatisticsAsync combines live engine state with that
 * configuration. DisposeAsync unsubscribes from the engine and disposes it, at most once.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using FastFind.Interfaces;
using FastFind.Models;
using DalraDex.Search.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace DalraDex.Search.Implementations;

/// <summary>
/// FastFind.NET based implementation of file search services.
/// Platform-optimized: NTFS MFT (Windows), Parallel BFS (Linux/macOS).
/// File name only search is SIMD-accelerated.
/// </summary>
public sealed partial class FastFindSearchService : IFileSearchService, IAsyncDisposable
{
    /// <summary>
    /// The service owns this engine: DisposeAsync disposes it, so it should not be shared with code
    /// that outlives the service.
    /// </summary>
    private readonly ISearchEngine _engine;
    private readonly FileSearchOptions _options;
    private readonly IIndexRootProvider _rootProvider;
    private readonly ILogger _logger;
    /// <summary>
    /// Change events, oldest first. OnFileChanged caps it near MaxBufferedEvents, and
    /// GetRecentChangesAsync only reads it and never removes entries.
    /// </summary>
    private readonly ConcurrentQueue<FileChangeEvent> _changeBuffer = new();

    private const int MaxBufferedEvents = 10000;
    /// <summary>
    /// Counter kept with Interlocked next to the queue for trimming. It can briefly lag the queue's
    /// real length between an Enqueue and its Increment.
    /// </summary>
    private int _changeBufferCount;
    /// <summary>
    /// 0 until DisposeAsync runs, then 1. Interlocked.Exchange on it makes teardown run once even
    /// if DisposeAsync is called concurrently.
    /// </summary>
    private int _disposed;

    /// <summary>
    /// Initializes a new instance of the FastFindSearchService class.
    /// </summary>
    /// <param name="engine">FastFind search engine.</param>
    /// <param name="options">Service configuration options.</param>
    /// <param name="rootProvider">Root directory provider.</param>
    /// <param name="loggerFactory">Logger factory.</param>
    public FastFindSearchService(
        ISearchEngine engine,
        IOptions<FileSearchOptions> options,
        IIndexRootProvider rootProvider,
        ILoggerFactory loggerFactory)
    {
        _engine = engine;
        _options = options.Value;
        _rootProvider = rootProvider;
        _logger = loggerFactory.CreateLogger<FastFindSearchService>();

        // Buffer file change events
        _engine.FileChanged += OnFileChanged;

        LogUsingFastFind(_logger);
    }

    /// <summary>
    /// Whether indexing is in progress.
    /// </summary>
    public bool IsIndexing => _engine.IsIndexing;

    /// <summary>
    /// Whether real-time monitoring is active.
    /// </summary>
    public bool IsMonitoring => _engine.IsMonitoring;

    /// <summary>
    /// Total number of indexed files.
    /// </summary>
    public long TotalIndexedFiles => _engine.TotalIndexedFiles;

    /// <summary>
    /// Search files by query.
    /// </summary>
    public async IAsyncEnumerable<FileSearchResult> SearchAsync(
        FileSearchQuery query,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        // As an async iterator, none of this body runs, not even mapping or logging, until the
        // caller starts enumerating.
        var fastFindQuery = MapToFastFindQuery(query);

        LogSearchStarted(_logger, query.SearchText);

        SearchResult result = await _engine.SearchAsync(fastFindQuery, ct).ConfigureAwait(false);

        // On an engine error the sequence just ends after logging. Callers get no exception, so an
        // empty result can mean no matches or a failed search.
        if (result.HasError)
        {
            LogSearchFailed(_logger, result.ErrorMessage ?? "Unknown error");
            yield break;
        }

        var count = 0;
        await foreach (FastFileItem item in result.Files.WithCancellation(ct).ConfigureAwait(false))
        {
            yield return MapToFileSearchResult(item);

            // The count check comes after the yield. With MaxResults 100, the 100th item is
            // yielded, count reaches 100, and the loop stops before pulling a 101st item from the
            // engine.
            if (++count >= query.MaxResults)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Enumerate files and directories in a directory.
    /// </summary>
    public async IAsyncEnumerable<FileSearchResult> EnumerateAsync(
        string directoryPath,
        EnumerateOptions? options = null,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        // An empty SearchText with a BasePath asks for everything under the directory. Recursion
        // defaults to on, hidden items to off, and IncludeDirectories is false here.
        var query = new SearchQuery
        {
            SearchText = string.Empty,
            BasePath = directoryPath,
            IncludeSubdirectories = options?.Recursive ?? true,
            IncludeFiles = true,
            IncludeDirectories = false,
            IncludeHidden = options?.IncludeHidden ?? false
        };

        if (options?.Extensions is { Count: > 0 })
        {
            // For example, ["cs","json"] becomes "cs,json". A null or empty list leaves the filter
            // unset.
            query.ExtensionFilter = string.Join(",", options.Extensions);
        }

        SearchResult result = await _engine.SearchAsync(query, ct).ConfigureAwait(false);

        if (result.HasError)
        {
            LogEnumerateFailed(_logger, directoryPath, result.ErrorMessage ?? "Unknown error");
            yield break;
        }

        // This loop has no result cap, so the whole engine result is streamed.
        await foreach (FastFileItem item in result.Files.WithCancellation(ct).ConfigureAwait(false))
        {
            yield return MapToFileSearchResult(item);
        }
    }

    /// <summary>
    /// Get recent file changes.
    /// </summary>
    public async IAsyncEnumerable<FileChangeEvent> GetRecentChangesAsync(
        TimeSpan? since = null,
        IReadOnlyList<string>? pathScopes = null,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        // Completes synchronously. The buffer is read in memory and no real asynchronous work
        // happens.
        await Task.CompletedTask;

        // For example, since = 5 minutes at 12:00 UTC gives 11:55, and older events are skipped. A
        // null since gives MinValue, so every buffered event passes this check.
        var sinceTime = since.HasValue
            ? DateTimeOffset.UtcNow - since.Value
            : DateTimeOffset.MinValue;

        // Enumerating a ConcurrentQueue walks a snapshot. Events enqueued or trimmed during this
        // loop do not disturb it, and events come out oldest first.
        foreach (FileChangeEvent item in _changeBuffer)
        {
            ct.ThrowIfCancellationRequested();

            if (item.DetectedAt < sinceTime)
            {
                continue;
            }

            // Scopes are a case-insensitive prefix test on the raw string, so scope "C:\Data" also
            // matches "C:\Database\x". A null or empty scope list applies no filter.
            if (pathScopes is { Count: > 0 } && !pathScopes.Any(scope =>
                item.FullPath.StartsWith(scope, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            yield return item;
        }
    }

    /// <summary>
    /// Start indexing.
    /// </summary>
    public async Task StartIndexingAsync(CancellationToken ct = default)
    {
        // Roots are resolved again on every start, so provider changes take effect at the next
        // StartIndexingAsync.
        IndexRoots roots = await _rootProvider.GetRootsAsync(ct).ConfigureAwait(false);
        IndexingOptions fastFindOptions = MapToIndexingOptions(_options.IndexingOptions, roots);

        LogIndexingStarted(_logger);

        // The guard skips building the joined drive string when Information logging is off.
        if (_logger.IsEnabled(LogLevel.Information))
        {
            LogIndexRootsResolved(_logger, string.Join(",", roots.DriveLetters), roots.SpecificDirectories.Count);
        }

        await _engine.StartIndexingAsync(fastFindOptions, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Stop indexing.
    /// </summary>
    public async Task StopIndexingAsync(CancellationToken ct = default)
    {
        LogIndexingStopped(_logger);
        await _engine.StopIndexingAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Get detailed indexing statistics.
    /// </summary>
    public async Task<Models.IndexingStatistics> GetStatisticsAsync(CancellationToken ct = default)
    {
        FastFind.Models.IndexingStatistics stats =
            await _engine.GetIndexingStatisticsAsync(ct).ConfigureAwait(false);

        // True only when a cap is configured, the engine has reached it and indexing has finished.
        // For example, a cap of 1000 with 1000 indexed while still indexing gives false.
        var maxFileCount = _options.IndexingOptions.MaxFileCount;
        var indexCapReached = maxFileCount.HasValue
                              && _engine.TotalIndexedFiles >= maxFileCount.Value
                              && !_engine.IsIndexing;

        // Engine properties are read one by one, so counts and flags may come from slightly
        // different moments. A default LastUpdateTime, meaning no update yet, maps to null.
        var result = new Models.IndexingStatistics
        {
            TotalIndexedFiles = _engine.TotalIndexedFiles,
            IsIndexing = _engine.IsIndexing,
            IsMonitoring = _engine.IsMonitoring,
            EngineType = "FastFind",
            Platform = Environment.OSVersion.Platform.ToString(),
            LastIndexedAt = stats.LastUpdateTime != default
                ? new DateTimeOffset(stats.LastUpdateTime.ToUniversalTime(), TimeSpan.Zero)
                : null,
            Capabilities = GetCapabilities(),
            IndexCapReached = indexCapReached,
            ExcludedPaths = EffectiveExcludedPaths(_options.IndexingOptions)
        };

        return result;
    }

    /// <summary>
    /// Release resources.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // Exchange returns the previous value, so only the first caller sees 0 and goes on; later
        // calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) == 1)
        {
            return;
        }

        // Unsubscribing first stops new events from reaching the buffer while the engine is being
        // torn down.
        _engine.FileChanged -= OnFileChanged;

        // Asynchronous disposal is preferred when the engine supports it. Otherwise the engine's
        // synchronous Dispose is used.
        if (_engine is IAsyncDisposable asyncDisposable)
        {
            await asyncDisposable.DisposeAsync();
        }
        else
        {
            _engine.Dispose();
        }
    }

    /// <summary>
    /// Runs on whatever thread the engine raises the event on. It records NewPath, so a rename
    /// stores its destination. DetectedAt is when the event arrives here, not the file's own
    /// timestamp.
    /// </summary>
    private void OnFileChanged(object? sender, FileChangeEventArgs e)
    {
        var evt = new FileChangeEvent(
            e.NewPath,
            MapChangeType(e.ChangeType),
            DateTimeOffset.UtcNow);

        _changeBuffer.Enqueue(evt);

        // Each handler increments and then trims from the front while over the limit. For example,
        // at count 10001 one dequeue brings it back to 10000, so the oldest events are dropped
        // first.
        var count = Interlocked.Increment(ref _changeBufferCount);
        while (count > MaxBufferedEvents && _changeBuffer.TryDequeue(out _))
        {
            count = Interlocked.Decrement(ref _changeBufferCount);
        }
    }

    private static SearchQuery MapToFastFindQuery(FileSearchQuery query)
    {
        var fastFindQuery = new SearchQuery
        {
            SearchText = query.SearchText,
            UseRegex = query.UseRegex,
            CaseSensitive = query.CaseSensitive,
            SearchFileNameOnly = query.FileNameOnly,
            IncludeFiles = true,
            IncludeDirectories = query.IncludeDirectories,
            IncludeSubdirectories = query.IncludeSubdirectories,
            MaxResults = query.MaxResults,
            MinSize = query.MinSize,
            MaxSize = query.MaxSize
        };

        if (query.SearchLocations is { Count: > 0 })
        {
            // Explicit search locations take precedence, and BasePath is then not copied. The
            // spread copies the list, so later changes by the caller don't reach the engine query.
            fastFindQuery.SearchLocations = [.. query.SearchLocations];
        }
        else
        {
            fastFindQuery.BasePath = query.BasePath;
        }

        if (query.Extensions is { Count: > 0 })
        {
            fastFindQuery.ExtensionFilter = string.Join(",", query.Extensions);
        }

        if (query.ModifiedAfter.HasValue)
        {
            // Bounds are passed as UTC DateTime values, dropping the caller's offset.
            fastFindQuery.MinModifiedDate = query.ModifiedAfter.Value.UtcDateTime;
        }

        if (query.ModifiedBefore.HasValue)
        {
            fastFindQuery.MaxModifiedDate = query.ModifiedBefore.Value.UtcDateTime;
        }

        return fastFindQuery;
    }

    /// <summary>
    /// Wrapping ModifiedTime with a zero offset treats it as UTC. The DateTimeOffset constructor
    /// throws if a Local-kind value is paired with an offset other than the machine's own.
    /// </summary>
    private static FileSearchResult MapToFileSearchResult(FastFileItem item)
    {
        return new FileSearchResult(
            item.FullPath,
            item.Name,
            item.Size,
            new DateTimeOffset(item.ModifiedTime, TimeSpan.Zero),
            item.IsDirectory);
    }

    /// <summary>
    /// Paths are compared case-insensitively on Windows and macOS and by exact ordinal elsewhere.
    /// This only affects deduplication of exclusion roots.
    /// </summary>
    private static readonly StringComparer PathComparer =
        OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
            ? StringComparer.OrdinalIgnoreCase
            : StringComparer.Ordinal;

    /// <summary>
    /// Normalizes an exclusion root for prefix matching: converts <c>/</c> to the
    /// platform separator and removes trailing separators, except when the path
    /// is at most three characters long (e.g. a drive root like <c>C:\</c>).
    /// </summary>
    public static string NormalizeExcludedPath(string path)
    {
        // Both slash forms map to the platform separator, so on Linux a backslash also becomes
        // '/'. For example, on Windows "C:/Temp/" becomes "C:\Temp\" and then "C:\Temp".
        var normalized = path
            .Replace('/', Path.DirectorySeparatorChar)
            .Replace('\\', Path.DirectorySeparatorChar);

        // Keeps roots such as "C:\" or "/" intact, since trimming would leave "C:" or an empty
        // string. Any path of three characters or fewer keeps its trailing separator.
        if (normalized.Length <= 3)
        {
            return normalized;
        }

        return normalized.TrimEnd(Path.DirectorySeparatorChar);
    }

    /// <summary>
    /// Effective exclusion roots given <see cref="FileSearchIndexingOptions"/>:
    /// normalizes and deduplicates (case-insensitive on Windows/macOS).
    /// </summary>
    public static IReadOnlyList<string> EffectiveExcludedPaths(FileSearchIndexingOptions options)
    {
        // Distinct keeps the first spelling in configured order. On Windows, "C:\Temp" and
        // "c:/temp/" collapse to "C:\Temp".
        return options.ExcludedPaths
            .Select(NormalizeExcludedPath)
            .Distinct(PathComparer)
            .ToList();
    }

    private static IndexingOptions MapToIndexingOptions(FileSearchIndexingOptions options, IndexRoots roots)
    {
        // Starting from engine defaults means any setting not mapped below, and any optional value
        // left unset, keeps the engine's default.
        var fastFindOptions = IndexingOptions.CreateDefault();
        fastFindOptions.ExcludedPaths = EffectiveExcludedPaths(options).ToList();
        // Extensions are deduplicated case-insensitively on every platform, unlike paths, which
        // follow PathComparer.
        fastFindOptions.ExcludedExtensions = [.. options.ExcludedExtensions.Distinct(StringComparer.OrdinalIgnoreCase)];
        fastFindOptions.IncludeHidden = options.IncludeHidden;
        fastFindOptions.IncludeSystem = options.IncludeSystem;
        fastFindOptions.CollectFileMetadata = options.CollectFileMetadata;
        fastFindOptions.EnableMonitoring = options.EnableMonitoring;
        fastFindOptions.IndexingPriority = options.IndexingPriority;
        fastFindOptions.ParallelThreads = options.ResolveEffectiveParallelThreads();

        if (options.MaxFileCount.HasValue)
        {
            fastFindOptions.MaxFileCount = options.MaxFileCount.Value;
        }

        // Drive letters and specific directories are assigned only when non-empty, so an empty
        // provider result leaves the engine's default roots in place.
        if (roots.DriveLetters.Count > 0)
        {
            fastFindOptions.DriveLetters = [.. roots.DriveLetters];
        }

        if (roots.SpecificDirectories.Count > 0)
        {
            fastFindOptions.SpecificDirectories = [.. roots.SpecificDirectories];
        }

        return fastFindOptions;
    }

    private static Models.FileChangeType MapChangeType(FastFind.Models.FileChangeType changeType)
    {
        // Any engine change type not listed here is reported as Modified.
        return changeType switch
        {
            FastFind.Models.FileChangeType.Created => Models.FileChangeType.Created,
            FastFind.Models.FileChangeType.Modified => Models.FileChangeType.Modified,
            FastFind.Models.FileChangeType.Deleted => Models.FileChangeType.Deleted,
            FastFind.Models.FileChangeType.Renamed => Models.FileChangeType.Renamed,
            _ => Models.FileChangeType.Modified
        };
    }

    private static List<string> GetCapabilities()
    {
        // A new list is built on each call. Platform-specific entries come first, then the shared
        // ones, and an unrecognized OS gets only the shared entries.
        List<string> capabilities = new();

        if (OperatingSystem.IsWindows())
        {
            capabilities.Add("MftIndexing");
        }
        else if (OperatingSystem.IsLinux())
        {
            capabilities.Add("ParallelBfsEnumeration");
            capabilities.Add("InotifyMonitoring");
        }
        else if (OperatingSystem.IsMacOS())
        {
            capabilities.Add("ParallelBfsEnumeration");
            capabilities.Add("FswMonitoring");
        }

        capabilities.Add("RealTimeMonitoring");
        capabilities.Add("SIMDSearch");
        capabilities.Add("WildcardSearch");
        capabilities.Add("RegexSearch");
        capabilities.Add("ExtensionFilter");
        capabilities.Add("SizeFilter");
        capabilities.Add("DateFilter");

        return capabilities;
    }

    #region Message Logging

    [LoggerMessage(Level = LogLevel.Information, Message = "Using FastFindSearchService (FastFind.NET engine)")]
    private static partial void LogUsingFastFind(ILogger logger);

    [LoggerMessage(Level = LogLevel.Debug, Message = "FastFind search started: {SearchText}")]
    private static partial void LogSearchStarted(ILogger logger, string searchText);

    [LoggerMessage(Level = LogLevel.Error, Message = "FastFind search failed: {ErrorMessage}")]
    private static partial void LogSearchFailed(ILogger logger, string errorMessage);

    [LoggerMessage(Level = LogLevel.Error, Message = "FastFind enumerate failed for {DirectoryPath}: {ErrorMessage}")]
    private static partial void LogEnumerateFailed(ILogger logger, string directoryPath, string errorMessage);

    [LoggerMessage(Level = LogLevel.Information, Message = "FastFind indexing started")]
    private static partial void LogIndexingStarted(ILogger logger);

    [LoggerMessage(Level = LogLevel.Information, Message = "FastFind indexing stopped")]
    private static partial void LogIndexingStopped(ILogger logger);

    [LoggerMessage(Level = LogLevel.Information,
        Message = "Index roots resolved: drives=[{DriveLetters}] specificCount={SpecificCount}")]
    private static partial void LogIndexRootsResolved(ILogger logger, string driveLetters, int specificCount);

    #endregion
}
