using System.IO;
using System.Text.Json;
using DesktopHost.Files;
using Microsoft.Extensions.Logging;

namespace DalraDex.Rag.Services;

/// <summary>
/// Persists the last good <c>rag.warmup</c> status across a restart, so the Diagnostics
/// card has something to show on the first paint after launch.
///
/// One small JSON file under the data root (or an explicit path). A missing file, or one
/// that cannot be read or parsed, loads as <c>null</c>; read and parse failures are logged
/// when a logger is present.
/// </summary>
public sealed partial class WarmupLastGoodStore
{
    /// <summary>
    /// Save and load share these options so names round-trip. A stored name that no longer matches
    /// a property loads as that property's default instead of failing.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    private readonly string _path;
    private readonly ILogger<WarmupLastGoodStore>? _logger;

    public WarmupLastGoodStore(ILogger<WarmupLastGoodStore>? logger = null)
        : this(FilerPaths.In("warmup-lastgood.json"), logger) { }

    /// <summary>Explicit-path constructor.</summary>
    public WarmupLastGoodStore(string path, ILogger<WarmupLastGoodStore>? logger = null)
    {
        _path = path;
        _logger = logger;
    }

    public string FilePath => _path;

    /// <summary>The last good record, or <c>null</c> when the file is missing or cannot be read or parsed.</summary>
    public async Task<WarmupLastGoodRecord?> LoadAsync(CancellationToken ct = default)
    {
        // Only parse, I/O and access failures become null; cancellation and other exceptions reach
        // the caller.
        try
        {
            var json = await AtomicFile.ReadAllTextSharedIfExistsAsync(_path, ct);
            // A missing file means nothing was saved yet, not a failure, so nothing is logged.
            if (json is null) return null;
            // A file holding just "null" also loads as null.
            return JsonSerializer.Deserialize<WarmupLastGoodRecord>(json, JsonOpts);
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            if (_logger is not null) LogLoadFailed(_logger, _path, ex);
            return null;
        }
    }

    /// <summary>
    /// Best-effort write. An I/O or access failure while writing is logged and ignored —
    /// losing one last-good record costs the next boot its Diagnostics preview, nothing else.
    /// </summary>
    public async Task SaveAsync(WarmupLastGoodRecord record, CancellationToken ct = default)
    {
        var dir = Path.GetDirectoryName(_path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        try
        {
            // Only I/O and access failures are swallowed here; cancellation still propagates.
            await AtomicFile.WriteAllTextAsync(_path, JsonSerializer.Serialize(record, JsonOpts), ct);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            if (_logger is not null) LogSaveFailed(_logger, _path, ex);
        }
    }

    [LoggerMessage(Level = LogLevel.Warning,
        Message = "Last-good warmup record {Path} could not be read — Diagnostics card starts blank this boot (ISSUE-193).")]
    private static partial void LogLoadFailed(ILogger logger, string path, Exception ex);

    [LoggerMessage(Level = LogLevel.Warning,
        Message = "Last-good warmup record {Path} could not be written — the previous record, if any, stays; the Diagnostics card may start blank next boot (ISSUE-193).")]
    private static partial void LogSaveFailed(ILogger logger, string path, Exception ex);
}
