// A small replacement of the FastFind package, which no registry here serves: only the members Filer calls.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using FastFind.Interfaces;
using FastFind.Models;
using Microsoft.Extensions.Logging;

namespace FastFind;

/// <summary>
/// In-memory file-name index: a background walk of the roots with System.IO, kept current by a
/// FileSystemWatcher per root. Entries under an excluded path, hidden or system entries (unless
/// included) and excluded extensions are left out, by the walk and by the watchers alike.
/// </summary>
internal sealed partial class FileIndexEngine : ISearchEngine
{
    private static readonly StringComparer PathComparer =
        OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

    private static readonly StringComparison PathComparison =
        OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    private static readonly EnumerationOptions ChildrenOnly = new()
    {
        IgnoreInaccessible = true,
        RecurseSubdirectories = false,
        AttributesToSkip = 0,
    };

    private readonly ILogger _logger;
    private readonly ConcurrentDictionary<string, FastFileItem> _index = new(PathComparer);
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly List<FileSystemWatcher> _watchers = [];
    private IndexingOptions _options = new();
    private HashSet<string> _excludedExtensions = [];
    private List<Root> _roots = [];
    private CancellationTokenSource? _walkCts;
    private Task _walk = Task.CompletedTask;
    private volatile bool _isIndexing;
    private volatile bool _isMonitoring;
    private long _lastUpdateTicks;

    public FileIndexEngine(ILogger<FileIndexEngine> logger)
    {
        _logger = logger;
    }

    public event EventHandler<FileChangeEventArgs>? FileChanged;

    public bool IsIndexing => _isIndexing;

    public bool IsMonitoring => _isMonitoring;

    public long TotalIndexedFiles => _index.Count;

    public async Task StartIndexingAsync(IndexingOptions options, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await StopCoreAsync().ConfigureAwait(false);
            _options = options;
            _excludedExtensions = options.ExcludedExtensions.Select(e => e.TrimStart('.')).ToHashSet(StringComparer.OrdinalIgnoreCase);
            _roots = ResolveRoots(options);
            _index.Clear();
            _isIndexing = true;

            if (options.EnableMonitoring)
            {
                foreach (var root in _roots)
                {
                    Watch(root);
                }

                lock (_watchers) _isMonitoring = _watchers.Count > 0;
            }

            _walkCts = new CancellationTokenSource();
            var token = _walkCts.Token;
            _walk = Task.Factory.StartNew(() => WalkRoots(token), token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task StopIndexingAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await StopCoreAsync().ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public Task<IndexingStatistics> GetIndexingStatisticsAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(new IndexingStatistics
        {
            LastUpdateTime = new DateTime(Interlocked.Read(ref _lastUpdateTicks), DateTimeKind.Utc),
        });

    public Task<SearchResult> SearchAsync(SearchQuery query, CancellationToken cancellationToken = default)
    {
        List<string> scopes = [.. (query.SearchLocations.Count > 0 ? query.SearchLocations : [query.BasePath ?? ""])
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Select(FullPath)];

        if (string.IsNullOrWhiteSpace(query.SearchText) && scopes.Count == 0)
        {
            return Failed("The search text is empty and no location was given.");
        }

        Regex? pattern;
        try
        {
            pattern = BuildPattern(query);
        }
        catch (ArgumentException ex)
        {
            return Failed($"Invalid search pattern: {ex.Message}");
        }

        return Task.FromResult(new SearchResult { Files = MatchesAsync(query, pattern, scopes, cancellationToken) });
    }

    public void Dispose()
    {
        _walkCts?.Cancel();
        DisposeWatchers();
    }

    private static Task<SearchResult> Failed(string message) =>
        Task.FromResult(new SearchResult { HasError = true, ErrorMessage = message });

    /// <summary>A substring, a whole-name glob when the text holds <c>*</c> or <c>?</c>, or a regular expression; null for every entry.</summary>
    private static Regex? BuildPattern(SearchQuery query)
    {
        var text = query.SearchText;
        if (string.IsNullOrEmpty(text))
        {
            return null;
        }

        var pattern = query.UseRegex ? text
            : text.IndexOfAny(['*', '?']) >= 0 ? "^" + Regex.Escape(text).Replace(@"\*", ".*").Replace(@"\?", ".") + "$"
            : Regex.Escape(text);
        var options = RegexOptions.CultureInvariant | (query.CaseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase);
        return new Regex(pattern, options, TimeSpan.FromMilliseconds(200));
    }

    private async IAsyncEnumerable<FastFileItem> MatchesAsync(
        SearchQuery query,
        Regex? pattern,
        List<string> scopes,
        [EnumeratorCancellation] CancellationToken ct)
    {
        await Task.CompletedTask;
        var extensions = query.ExtensionFilter?
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(e => e.TrimStart('.'))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var count = 0;
        foreach (var item in _index.Values)
        {
            ct.ThrowIfCancellationRequested();
            if ((item.IsDirectory ? !query.IncludeDirectories : !query.IncludeFiles)
                || (!query.IncludeHidden && item.IsHidden)
                || (scopes.Count > 0 && !scopes.Any(s => InScope(item.FullPath, s, query.IncludeSubdirectories)))
                || (extensions is { Count: > 0 } && (item.IsDirectory || !extensions.Contains(Path.GetExtension(item.Name).TrimStart('.'))))
                || item.Size < query.MinSize || item.Size > query.MaxSize
                || item.ModifiedTime < query.MinModifiedDate || item.ModifiedTime > query.MaxModifiedDate)
            {
                continue;
            }

            try
            {
                if (pattern is not null && !pattern.IsMatch(query.SearchFileNameOnly ? item.Name : item.FullPath))
                {
                    continue;
                }
            }
            catch (RegexMatchTimeoutException)
            {
                continue;
            }

            yield return item;
            if (++count >= query.MaxResults)
            {
                yield break;
            }
        }
    }

    private static bool InScope(string path, string scope, bool subdirectories)
    {
        if (!IsUnder(path, scope) || path.Length == scope.Length)
        {
            return false;
        }

        return subdirectories || PathComparer.Equals(Path.GetDirectoryName(path), scope);
    }

    /// <summary>True when <paramref name="path"/> is <paramref name="ancestor"/> or lies under it.</summary>
    private static bool IsUnder(string path, string ancestor) =>
        path.StartsWith(ancestor, PathComparison)
        && (path.Length == ancestor.Length
            || Path.EndsInDirectorySeparator(ancestor)
            || path[ancestor.Length] == Path.DirectorySeparatorChar
            || path[ancestor.Length] == Path.AltDirectorySeparatorChar);

    private static string FullPath(string path) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));

    /// <summary>
    /// The roots to walk, each with the exclusions that apply inside it: an excluded path that holds a
    /// root the caller named (a folder under <c>/tmp</c>, say) does not shut that root out.
    /// </summary>
    private static List<Root> ResolveRoots(IndexingOptions options)
    {
        List<string> paths = [.. options.SpecificDirectories, .. options.DriveLetters.Select(d => $"{d}:{Path.DirectorySeparatorChar}")];
        if (paths.Count == 0)
        {
            paths.AddRange(OperatingSystem.IsWindows()
                ? DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady).Select(d => d.RootDirectory.FullName)
                : ["/"]);
        }

        var excluded = options.ExcludedPaths
            .Select(p => Path.TrimEndingDirectorySeparator(p.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar)))
            .ToList();
        return [.. paths.Select(FullPath).Where(Directory.Exists).Distinct(PathComparer)
            .Select(root => new Root(root, [.. excluded.Where(e => !IsUnder(root, e))]))];
    }

    private void WalkRoots(CancellationToken ct)
    {
        try
        {
            Thread.CurrentThread.Priority = _options.IndexingPriority;
            var clock = Stopwatch.StartNew();
            Parallel.ForEach(
                _roots,
                new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, _options.ParallelThreads), CancellationToken = ct },
                root => WalkTree(root, root.Path, ct));
            Touch();
            LogWalkCompleted(_logger, _index.Count, _roots.Count, clock.ElapsedMilliseconds);
        }
        catch (Exception) when (ct.IsCancellationRequested)
        {
            // Stopped or started over.
        }
        catch (Exception ex)
        {
            LogWalkFailed(_logger, ex);
        }
        finally
        {
            _isIndexing = false;
        }
    }

    private void WalkTree(Root root, string start, CancellationToken ct)
    {
        var pending = new Stack<string>();
        pending.Push(start);
        while (pending.TryPop(out var directory))
        {
            foreach (var info in Children(directory))
            {
                ct.ThrowIfCancellationRequested();
                if (_index.Count >= _options.MaxFileCount)
                {
                    return;
                }

                if (Add(root, info) && info is DirectoryInfo && (info.Attributes & FileAttributes.ReparsePoint) == 0)
                {
                    pending.Push(info.FullName);
                }
            }
        }
    }

    private static FileSystemInfo[] Children(string directory)
    {
        try
        {
            return new DirectoryInfo(directory).GetFileSystemInfos("*", ChildrenOnly);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    private bool Add(Root root, FileSystemInfo info)
    {
        var attributes = info.Attributes;
        if ((!_options.IncludeHidden && (attributes & FileAttributes.Hidden) != 0)
            || (!_options.IncludeSystem && (attributes & FileAttributes.System) != 0)
            || root.Excluded.Any(e => IsUnder(info.FullName, e))
            || (info is FileInfo && _excludedExtensions.Contains(info.Extension.TrimStart('.'))))
        {
            return false;
        }

        _index[info.FullName] = new FastFileItem(
            info.FullName,
            info.Name,
            info is FileInfo file ? file.Length : 0,
            info.LastWriteTimeUtc,
            info is DirectoryInfo)
        {
            IsHidden = (attributes & FileAttributes.Hidden) != 0,
        };
        return true;
    }

    /// <summary>
    /// One recursive watcher per root; when an exclusion lies inside the root (<c>/proc</c> under
    /// <c>/</c>), a flat watcher on the root and a recursive one on each child that is not excluded.
    /// </summary>
    private void Watch(Root root)
    {
        if (!root.Excluded.Any(e => IsUnder(e, root.Path)))
        {
            AddWatcher(root, root.Path, recursive: true);
            return;
        }

        AddWatcher(root, root.Path, recursive: false);
        foreach (var child in Children(root.Path).OfType<DirectoryInfo>())
        {
            if (!root.Excluded.Any(e => IsUnder(child.FullName, e))
                && (_options.IncludeHidden || (child.Attributes & FileAttributes.Hidden) == 0))
            {
                AddWatcher(root, child.FullName, recursive: true);
            }
        }
    }

    private void AddWatcher(Root root, string path, bool recursive)
    {
        try
        {
            var watcher = new FileSystemWatcher(path)
            {
                IncludeSubdirectories = recursive,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.Size,
                InternalBufferSize = 64 * 1024,
            };
            watcher.Created += (_, e) => OnCreated(root, e.FullPath);
            watcher.Changed += (_, e) => OnChanged(e.FullPath);
            watcher.Deleted += (_, e) => OnDeleted(e.FullPath);
            watcher.Renamed += (_, e) => OnRenamed(root, e.OldFullPath, e.FullPath);
            watcher.Error += (_, e) => LogWatchError(_logger, path, e.GetException());
            watcher.EnableRaisingEvents = true;
            lock (_watchers) _watchers.Add(watcher);
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException)
        {
            LogWatchFailed(_logger, path, ex);
        }
    }

    private void OnCreated(Root root, string path)
    {
        if (IndexNew(root, path))
        {
            Raise(path, FileChangeType.Created);
        }
    }

    private void OnChanged(string path)
    {
        if (_index.TryGetValue(path, out var item) && !item.IsDirectory && new FileInfo(path) is { Exists: true } file)
        {
            _index[path] = item with { Size = file.Length, ModifiedTime = file.LastWriteTimeUtc };
            Raise(path, FileChangeType.Modified);
        }
    }

    private void OnDeleted(string path)
    {
        if (Remove(path))
        {
            Raise(path, FileChangeType.Deleted);
        }
    }

    private void OnRenamed(Root root, string oldPath, string newPath)
    {
        var removed = Remove(oldPath);
        if (IndexNew(root, newPath) || removed)
        {
            Raise(newPath, FileChangeType.Renamed);
        }
    }

    /// <summary>Indexes an entry that appeared, with what it holds, when its folder is in the index.</summary>
    private bool IndexNew(Root root, string path)
    {
        FileSystemInfo info = Directory.Exists(path) ? new DirectoryInfo(path) : new FileInfo(path);
        var parent = Path.GetDirectoryName(path);
        if (!info.Exists || parent is null || (!PathComparer.Equals(parent, root.Path) && !_index.ContainsKey(parent)))
        {
            return false;
        }

        try
        {
            if (!Add(root, info))
            {
                return false;
            }

            if (info is DirectoryInfo)
            {
                WalkTree(root, path, CancellationToken.None);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }

        return true;
    }

    private bool Remove(string path)
    {
        if (!_index.TryRemove(path, out var item))
        {
            return false;
        }

        if (item.IsDirectory)
        {
            foreach (var key in _index.Keys.Where(k => k.Length > path.Length && IsUnder(k, path)))
            {
                _index.TryRemove(key, out _);
            }
        }

        return true;
    }

    private void Raise(string path, FileChangeType type)
    {
        Touch();
        FileChanged?.Invoke(this, new FileChangeEventArgs(path, type));
    }

    private void Touch() => Interlocked.Exchange(ref _lastUpdateTicks, DateTime.UtcNow.Ticks);

    private async Task StopCoreAsync()
    {
        DisposeWatchers();
        if (_walkCts is { } cts)
        {
            await cts.CancelAsync().ConfigureAwait(false);
            await _walk.ConfigureAwait(false);
            cts.Dispose();
            _walkCts = null;
        }
    }

    private void DisposeWatchers()
    {
        _isMonitoring = false;
        lock (_watchers)
        {
            foreach (var watcher in _watchers)
            {
                watcher.Dispose();
            }

            _watchers.Clear();
        }
    }

    private sealed record Root(string Path, string[] Excluded);

    [LoggerMessage(Level = LogLevel.Information, Message = "File index walk done: {Count} entries under {RootCount} roots in {ElapsedMs} ms")]
    private static partial void LogWalkCompleted(ILogger logger, int count, int rootCount, long elapsedMs);

    [LoggerMessage(Level = LogLevel.Error, Message = "File index walk failed")]
    private static partial void LogWalkFailed(ILogger logger, Exception ex);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Cannot watch {Path} for changes")]
    private static partial void LogWatchFailed(ILogger logger, string path, Exception ex);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Change watcher on {Path} reported an error")]
    private static partial void LogWatchError(ILogger logger, string path, Exception ex);
}
