/*
 * Keeps the pinned folder paths as a JSON string array in one file, in the order given. ReadAsync
 * turns a missing file, malformed JSON or a JSON null into an empty list rather than failing.
 * WriteAsync creates the folder and writes the whole list at once through AtomicFile. Validate is
 * static and never touches the file; it checks and normalizes a list, and WriteAsync stores
 * whatever list it is handed.
 */
using System.Text.Json;
using DalraDex.Rag;
using DesktopHost.Files;

namespace DalraDex.Mcp.Explorer;

/// <summary>The root folders the person pinned in the explorer, in their order, kept in
/// <c>pinned-folders.json</c> in the Filer home.</summary>
public sealed class PinnedFoldersStore
{
    public const int MaxFolders = 100;

    private readonly string _path;

    public PinnedFoldersStore() : this(FilerPaths.In("pinned-folders.json")) { }

    public PinnedFoldersStore(string path) => _path = path;

    public async Task<IReadOnlyList<string>> ReadAsync(CancellationToken ct)
    {
        var text = await AtomicFile.ReadAllTextSharedIfExistsAsync(_path, ct);
        try
        {
            // A file holding the JSON literal null deserializes to null, so the ?? [] keeps the
            // result non-null.
            return text is null ? [] : JsonSerializer.Deserialize<string[]>(text) ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    public Task WriteAsync(IReadOnlyList<string> paths, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        return AtomicFile.WriteAllTextAsync(_path, JsonSerializer.Serialize(paths), ct);
    }

    /// <summary>Full paths only, at most <see cref="MaxFolders"/>; repeats are dropped, the first kept.</summary>
    public static (IReadOnlyList<string>? Paths, string? Error) Validate(IReadOnlyList<string>? paths)
    {
        if (paths is null)
            return (null, "The pinned folders are a list of full paths.");
        // The count is checked before repeats are dropped, so 101 entries are refused even if some
        // of them repeat.
        if (paths.Count > MaxFolders)
            return (null, $"At most {MaxFolders} folders can be pinned.");
        var kept = new List<string>();
        foreach (var path in paths)
        {
            // One blank or relative entry rejects the whole list, not just that entry.
            if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path))
                return (null, $"'{path}' is not a full path.");
            // Paths are normalized and their trailing separator is trimmed before the
            // case-insensitive comparison, so C:\Docs\ and C:\docs count as one folder. The first
            // spelling, C:\Docs, is the one kept.
            var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
            if (!kept.Contains(full, StringComparer.OrdinalIgnoreCase))
                kept.Add(full);
        }
        return (kept, null);
    }
}
