/*
 * Answers file searches by walking the file system on each request instead of keeping an index.
 * SearchAsync gets its scopes from ScopeWalker and streams whatever ScopeWalker.Enumerate yields.
 * EnumerateAsync lists one directory through DirectoryInfo with filters on attributes and
 * extensions. The indexing, monitoring and change-history members do nothing and report zero or
 * false. The only state is the logger created in the constructor.
 */
using DalraDex.Search.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Runtime.CompilerServices;

namespace DalraDex.Search.Implementations;

/// <summary>
/// A fallback implementation of IFileSearchService that uses standard System.IO APIs.
/// </summary>
public sealed partial class StandardFileSearchService : IFileSearchService
{
    /// <summary>
    /// Reported as EngineType by GetStatisticsAsync.
    /// </summary>
    public const string EngineName = "Standard";
    
    private readonly ILogger _logger;

    public StandardFileSearchService(
        IOptions<FileSearchOptions> options,
        ILoggerFactory loggerFactory)
    {
        // Keep the original parameters for contract compatibility, even if unused
        _ = options.Value;
        // The informational message below is written once for each instance.
        _logger = loggerFactory.CreateLogger<StandardFileSearchService>();
        
        LogUsingStandardFallback(_logger);
    }

    /// <summary>
    /// These are constants because nothing is indexed or watched.
    /// </summary>
    public bool IsIndexing => false;
    public bool IsMonitoring => false;
    public long TotalIndexedFiles => 0;

    public async IAsyncEnumerable<FileSearchResult> SearchAsync(
        FileSearchQuery query,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        var scopes = ScopeWalker.Scopes(query);
        // With no scopes, the warning is logged and the stream ends empty.
        if (scopes.Count == 0)
        {
            LogSearchRequiresBasePath(_logger);
            yield break;
        }

        await Task.CompletedTask; // Needed when method has yield return and uses await

        // Each call gets an unbounded walk and a fresh progress object. Results are passed through
        // one by one as the walk produces them.
        foreach (var result in ScopeWalker.Enumerate(
            query, ScopeWalkOptions.Unbounded, new ScopeWalkProgress(), ct))
        {
            yield return result;
        }
    }

    public async IAsyncEnumerable<FileSearchResult> EnumerateAsync(
        string directoryPath,
        EnumerateOptions? options = null,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        // A missing directory gives an empty stream rather than an exception.
        if (!Directory.Exists(directoryPath))
            yield break;

        await Task.CompletedTask; // Needed when method has yield return and uses await

        // With null options the walk recurses and skips System and Hidden files. System files are
        // skipped even when IncludeHidden is true.
        var recursive = options?.Recursive ?? true;
        var attributesToSkip = FileAttributes.System;
        if (!(options?.IncludeHidden ?? false))
        {
            attributesToSkip |= FileAttributes.Hidden;
        }

        // IgnoreInaccessible skips entries that cannot be opened instead of ending the enumeration
        // with an error.
        var enumerationOptions = new EnumerationOptions
        {
            IgnoreInaccessible = true,
            RecurseSubdirectories = recursive,
            AttributesToSkip = attributesToSkip
        };

        // Leading dots are stripped and case is ignored, so ".TXT" matches "report.txt". Null
        // Extensions means no filter. An empty list filters out every file.
        var extensionsHash = options?.Extensions?.Select(e => e.TrimStart('.')).ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var file in new DirectoryInfo(directoryPath).EnumerateFiles("*", enumerationOptions))
        {
            // Cancellation is checked before each file and throws OperationCanceledException.
            ct.ThrowIfCancellationRequested();

            FileSearchResult? result = null;
            // Access or I/O errors on a single file only skip that file.
            try
            {
                // A file with no extension is compared as an empty string.
                if (extensionsHash != null && !extensionsHash.Contains(file.Extension.TrimStart('.')))
                    continue;

                result = new FileSearchResult(
                    FullPath: file.FullName,
                    FileName: file.Name,
                    Size: file.Length,
                    Modified: file.LastWriteTimeUtc,
                    IsDirectory: false);
            }
            catch (UnauthorizedAccessException) { }
            catch (IOException) { }

            // The yield sits outside the try because C# does not allow yield return inside a try
            // block that has catch clauses.
            if (result != null)
                yield return result;
        }
    }

    public async IAsyncEnumerable<FileChangeEvent> GetRecentChangesAsync(
        TimeSpan? since = null,
        IReadOnlyList<string>? pathScopes = null,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        // The standard fallback service has no change-journal persistence
        // layer. Return an empty stream so consumers can uniformly call this
        // method regardless of which IFileSearchService implementation is
        // wired up.
        await Task.CompletedTask;
        yield break;
    }

    public Task StartIndexingAsync(CancellationToken ct = default)
    {
        // Standard service doesn't require an actual indexing build pass
        LogNoIndexingRequired(_logger);
        // Searches always read the disk directly, so there is nothing to build.
        return Task.CompletedTask;
    }

    public Task StopIndexingAsync(CancellationToken ct = default)
    {
        return Task.CompletedTask;
    }

    public Task<IndexingStatistics> GetStatisticsAsync(CancellationToken ct = default)
    {
        // Every value is fixed except Platform, which is read from the running OS.
        return Task.FromResult(new IndexingStatistics
        {
            TotalIndexedFiles = 0,
            IsIndexing = false,
            IsMonitoring = false,
            EngineType = EngineName,
            Platform = Environment.OSVersion.Platform.ToString(),
            Capabilities = ["BasicEnumeration", "WildcardSearch"],
            IndexCapReached = false
        });
    }

    public ValueTask DisposeAsync()
    {
        // No resources are held, so there is nothing to release.
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// These LoggerMessage methods are implemented by the logging source generator.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Information, Message = "Using StandardFileSearchService (System.IO fallback)")]
    private static partial void LogUsingStandardFallback(ILogger logger);

    [LoggerMessage(Level = LogLevel.Warning, Message = "SearchAsync requires a valid BasePath for StandardFileSearchService")]
    private static partial void LogSearchRequiresBasePath(ILogger logger);

    [LoggerMessage(Level = LogLevel.Information, Message = "StandardFileSearchService: no indexing required (on-demand search)")]
    private static partial void LogNoIndexingRequired(ILogger logger);
}
