using System.Text.Json;

using DesktopHost.Files;

using DalraDex.Rag;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace DalraDex.Mcp.Profile;

/// <summary>
/// The per-user recent-paths store, a <c>recent-paths.json</c> document in the app's data folder.
/// Paths only, most recent first, at most <see cref="MaxEntries"/>. It is a read-parse-modify-write
/// file behind one gate, so concurrent adds and clears in this process never lose an update.
/// </summary>
public sealed partial class RecentPathsStore : IDisposable
{
    public const string FileName = "recent-paths.json";
    public const int MaxEntries = 25;
    public const int MaxPathLength = 32767;
    private const int FormatVersion = 1;

    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = true };

    private readonly string _path;
    private readonly ILogger _logger;
    private readonly SemaphoreSlim _write = new(1, 1);

    public RecentPathsStore(ILogger<RecentPathsStore>? logger = null) : this(FilerPaths.In(FileName), logger) { }

    public RecentPathsStore(string path, ILogger<RecentPathsStore>? logger = null)
    {
        _path = path;
        _logger = logger ?? NullLogger<RecentPathsStore>.Instance;
    }

    /// <summary>Most-recent-first, as stored, with empty entries dropped.</summary>
    public async Task<IReadOnlyList<string>> ReadAsync(CancellationToken ct = default)
    {
        string? text;
        try
        {
            text = await AtomicFile.ReadAllTextSharedIfExistsAsync(_path, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Fail closed and keep the cause visible in the log.
            LogUnreadable(_logger, ex);
            // Rethrown rather than read as empty, so AddAsync never overwrites a file it could not
            // read.
            throw;
        }
        if (text == null)
        {
            return [];
        }
        try
        {
            var document = JsonSerializer.Deserialize<RecentPathsDocument>(text, JsonOptions);
            return document?.Paths?.Where(p => !string.IsNullOrEmpty(p)).Select(p => p).ToList() ?? [];
        }
        catch (JsonException ex)
        {
            LogCorrupt(_logger, ex);
            // A corrupt file reads as empty, so the next AddAsync replaces it with a list holding
            // only the new path.
            return [];
        }
    }

    /// <summary>Remembers <paramref name="path"/> at the top, writes, and returns the list it wrote.</summary>
    public async Task<IReadOnlyList<string>> AddAsync(string path, CancellationToken ct = default)
    {
        await _write.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // The read sits inside the gate, so no other add or clear in this process can write
            // between this read and the write below and have its update lost. ReadAsync takes no
            // gate itself, so calling it here cannot deadlock.
            var current = await ReadAsync(ct).ConfigureAwait(false);
            var next = new List<string>(MaxEntries) { path };
            // An earlier copy of the path is removed and the rest keep their order; the comparison
            // is ordinal, so paths differing only in case stay separate. With 25 stored and a new
            // path, the list becomes the new path plus the first 24, and the oldest falls off.
            next.AddRange(current.Where(p => !string.Equals(p, path, StringComparison.Ordinal)).Take(MaxEntries - 1));
            await WriteAsync(next, ct).ConfigureAwait(false);
            return next;
        }
        finally
        {
            _write.Release();
        }
    }

    public async Task ClearAsync(CancellationToken ct = default)
    {
        await _write.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Clearing writes an empty list rather than deleting the file, and does it under the
            // gate so it cannot interleave with an add.
            await WriteAsync([], ct).ConfigureAwait(false);
        }
        finally
        {
            _write.Release();
        }
    }

    /// <summary>Null when <paramref name="path"/> may be remembered; otherwise why it may not.</summary>
    public static string? Problem(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return "a recent path must be a path";
        }
        // Length counts UTF-16 characters; exactly 32767 is still accepted.
        return path.Length > MaxPathLength ? "a recent path is too long" : null;
    }

    private async Task WriteAsync(IReadOnlyList<string> paths, CancellationToken ct)
    {
        // The path must have a directory part; the folder is created on the first write.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var json = JsonSerializer.Serialize(new RecentPathsDocument(FormatVersion, [.. paths]), JsonOptions);
        await AtomicFile.WriteAllTextAsync(_path, json, ct).ConfigureAwait(false);
    }

    public void Dispose() => _write.Dispose();

    [LoggerMessage(Level = LogLevel.Warning,
        Message = "recent-paths.json is not a list of paths; reading it as empty")]
    private static partial void LogCorrupt(ILogger logger, Exception ex);

    [LoggerMessage(Level = LogLevel.Warning,
        Message = "recent-paths.json is there but could not be read")]
    private static partial void LogUnreadable(ILogger logger, Exception ex);

    private sealed record RecentPathsDocument(int Version, IReadOnlyList<string>? Paths);
}
