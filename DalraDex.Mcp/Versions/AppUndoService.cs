namespace DalraDex.Mcp.Versions;

/// <summary>
/// Undo of one turn's changes to the Apps of an agent folder (<c>.filer/artifacts/&lt;app&gt;</c>): the versions
/// <see cref="AgentEditSnapshot"/> kept before the turn changed each file (found by their <c>turn</c> meta) are
/// put back, App by App, and the files the turn created may be removed.
/// </summary>
public sealed class AppUndoService(FileVersionService versions)
{
    /// <summary>The most files a preview lists per App.</summary>
    public const int MaxFilesPerApp = 200;

    /// <summary>
    /// Each App is a direct subfolder of this directory.
    /// </summary>
    public static string ArtifactsDir(string folder) => Path.Combine(folder, ".filer", "artifacts");

    public sealed record UndoFile(string Name, int Version);

    public sealed record UndoApp(string Name, IReadOnlyList<UndoFile> Files, IReadOnlyList<string> Added, string? Page);

    public sealed record UndoPreview(string? TurnId, IReadOnlyList<UndoApp> Apps, bool Truncated);

    public sealed record UndoFailure(string Path, string Code, string Message);

    public sealed record UndoOutcome(string App, IReadOnlyList<string> Restored, IReadOnlyList<string> Removed,
        UndoFailure? Failed, IReadOnlyList<string> NotReached);

    /// <summary>What undoing <paramref name="turnId"/> would put back, per App. Changes nothing.</summary>
    public async Task<UndoPreview> PreviewAsync(string? folder, string? turnId, IEnumerable<string> created, CancellationToken ct)
    {
        // A blank folder or turn, or no engine, gives an empty preview rather than an error.
        if (string.IsNullOrWhiteSpace(folder) || string.IsNullOrWhiteSpace(turnId) || !versions.IsAvailable)
            return new UndoPreview(turnId, [], false);
        var (kept, added) = await TurnChangesAsync(folder, turnId, created, ct);
        var truncated = false;
        // Apps come from either kept versions or created files. Ordinal sorting keeps the order
        // stable between calls.
        var apps = kept.Keys.Union(added.Keys).Order(StringComparer.Ordinal).Select(app =>
        {
            var files = kept.GetValueOrDefault(app) ?? [];
            // Set if any App has more than 200 kept files. The Added list is not capped.
            truncated |= files.Count > MaxFilesPerApp;
            var page = Path.Combine(ArtifactsDir(folder), app, "index.html");
            return new UndoApp(app,
                [.. files.Take(MaxFilesPerApp).Select(f => new UndoFile(f.Name, f.Version))],
                [.. (added.GetValueOrDefault(app) ?? []).Select(a => a.Name)],
                File.Exists(page) ? "index.html" : null);
        }).ToList();
        return new UndoPreview(turnId, apps, truncated);
    }

    /// <summary>Puts <paramref name="app"/> back to before <paramref name="turnId"/>; stops at the first file that
    /// cannot be put back.</summary>
    public async Task<UndoOutcome> UndoAsync(string folder, string turnId, string app, IEnumerable<string> created,
        bool removeAdded, CancellationToken ct)
    {
        // Changes are looked up again rather than taken from a preview, so the undo acts on the
        // store as it is now.
        var (kept, added) = await TurnChangesAsync(folder, turnId, created, ct);
        var store = FileVersionService.StoreFor(folder);
        var restored = new List<string>();
        var removed = new List<string>();
        var notReached = new List<string>();
        // Restores stop at the first FileVersionException. Files already restored stay restored,
        // and created files are left alone in that case.
        foreach (var file in kept.GetValueOrDefault(app) ?? [])
        {
            try
            {
                await versions.RestoreAsync(store, file.Path, file.Version, ct);
                restored.Add(file.Name);
            }
            catch (FileVersionException ex)
            {
                return new UndoOutcome(app, restored, removed, new UndoFailure(file.Name, ex.Code, ex.Message), notReached);
            }
        }
        // A created file that is already gone is reported as NotReached. An existing one is
        // deleted only when removeAdded is set.
        foreach (var file in added.GetValueOrDefault(app) ?? [])
        {
            if (!File.Exists(file.Path))
                notReached.Add(file.Name);
            else if (removeAdded)
            {
                File.Delete(file.Path);
                removed.Add(file.Name);
            }
        }
        return new UndoOutcome(app, restored, removed, null, notReached);
    }

    private sealed record TurnFile(string Path, string Name, int Version);

    private async Task<(Dictionary<string, List<TurnFile>> Kept, Dictionary<string, List<TurnFile>> Added)> TurnChangesAsync(
        string folder, string turnId, IEnumerable<string> created, CancellationToken ct)
    {
        var root = Path.GetFullPath(ArtifactsDir(folder));
        // Ordinal comparer, so App names that differ only in case are separate Apps.
        var kept = new Dictionary<string, List<TurnFile>>(StringComparer.Ordinal);
        // Every version in the folder's store tagged with this turn. Matches outside the artifacts
        // directory are dropped by Split.
        foreach (var match in await versions.FindAsync(FileVersionService.StoreFor(folder), "turn", turnId, ct))
        {
            if (Split(root, match.Path) is { } at)
                Add(kept, at.App, new TurnFile(Path.GetFullPath(match.Path), at.Name, match.Version.Number));
        }
        var added = new Dictionary<string, List<TurnFile>>(StringComparer.Ordinal);
        foreach (var path in created)
        {
            if (Split(root, path) is { } at)
                Add(added, at.App, new TurnFile(Path.GetFullPath(path), at.Name, 0));
        }
        return (kept, added);
    }

    private static (string App, string Name)? Split(string root, string path)
    {
        var relative = Path.GetRelativePath(root, Path.GetFullPath(path));
        // A path above the root starts with "..". A path on another root comes back rooted. Both
        // are outside every App.
        if (relative.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(relative))
            return null;
        var parts = relative.Split(Path.DirectorySeparatorChar, 2);
        // A file directly in the artifacts directory has no App folder and is skipped. Names
        // always use '/' whatever the platform separator.
        return parts.Length == 2 ? (parts[0], parts[1].Replace(Path.DirectorySeparatorChar, '/')) : null;
    }

    private static void Add(Dictionary<string, List<TurnFile>> map, string app, TurnFile file)
    {
        if (!map.TryGetValue(app, out var list))
            map[app] = list = [];
        list.Add(file);
    }
}
