/*
 * Reads and deletes a JSON marker file, by default embedding-identity.json under the filer paths.
 * ReadAsync reports whether the file exists and the string vectorSpaceRevision it may hold; Delete
 * removes it. Malformed JSON and delete failures of I/O or access kinds are logged, when a logger
 * was given, instead of thrown.
 */
using Microsoft.Extensions.Logging;
using System.Text.Json;
using DesktopHost.Files;

namespace DalraDex.Rag.Services;

/// <summary>
/// The marker file an earlier sidecar wrote into the RAG directory.
///
/// It is read only for the vector-space revision it may name, and it can be deleted.
/// </summary>
public sealed partial class LegacyEmbeddingMarker
{
    private readonly string _path;
    private readonly ILogger<LegacyEmbeddingMarker>? _logger;

    public LegacyEmbeddingMarker(ILogger<LegacyEmbeddingMarker>? logger = null)
        : this(FilerPaths.In("embedding-identity.json"), logger) { }

    public LegacyEmbeddingMarker(string path, ILogger<LegacyEmbeddingMarker>? logger = null)
    {
        _path = path;
        _logger = logger;
    }

    public string FilePath => _path;

    public async Task<Contents> ReadAsync(CancellationToken ct = default)
    {
        var text = await AtomicFile.ReadAllTextSharedIfExistsAsync(_path, ct);
        // A missing file reads as not existing, with no revision.
        if (text is null)
            return new Contents(Exists: false, Revision: null);

        string? revision = null;
        try
        {
            using var doc = JsonDocument.Parse(text);
            // A non-object root, an absent property or a non-string value leaves the revision null
            // while the file still counts as existing.
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("vectorSpaceRevision", out var el)
                && el.ValueKind == JsonValueKind.String)
            {
                revision = el.GetString();
            }
        }
        catch (JsonException ex)
        {
            // Unparseable text still reports Exists true, so a caller can still delete it.
            if (_logger is not null) LogNotJson(_logger, _path, ex);
        }

        return new Contents(Exists: true, Revision: revision);
    }

    public readonly record struct Contents(bool Exists, string? Revision);

    [LoggerMessage(
        Level = LogLevel.Warning,
        Message = "{Path} is not JSON — it names no vector-space revision, and it is deleted.")]
    private static partial void LogNotJson(ILogger logger, string path, Exception ex);

    public void Delete()
    {
        try
        {
            // File.Delete does not throw for a file that is already gone, so repeated deletes are
            // harmless.
            File.Delete(_path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            if (_logger is not null) LogDeleteFailed(_logger, _path, ex);
        }
    }

    [LoggerMessage(
        Level = LogLevel.Warning,
        Message = "{Path} could not be deleted — the next start tries again.")]
    private static partial void LogDeleteFailed(ILogger logger, string path, Exception ex);
}
