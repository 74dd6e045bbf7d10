using System.Globalization;

namespace DalraDex.Mcp.Versions;

/// <summary>
/// Fixed versions of one App: keep it as it is, go back to it later. Every file
/// kept is an ordinary file, and a version is labelled with a set annotation:
/// a <c>set.&lt;Id&gt;</c> entry on each file it holds, next to an <c>app</c>
/// entry naming the App.
///
/// <para>This service only reads and writes sets on files it has already located
/// inside one App, and names every set it tags with the App.</para>
/// </summary>
public sealed class AppVersionService
{
    /// <summary>
    /// An App holding more files than this cannot be kept as one version; it is
    /// rejected before any file is stored.
    /// </summary>
    public const int MaxFiles = 500;

    /// <summary>The longest label a version keeps; longer is cut, not stored whole.</summary>
    public const int MaxLabelLength = 120;

    private const string SetPrefix = "set.";

    private readonly FileVersionService versions;

    public AppVersionService(FileVersionService versions)
    {
        this.versions = versions;
    }

    /// <summary>
    /// False when the versioning engine is not installed with Filer; keeping,
    /// listing and going back are then refused.
    /// </summary>
    public bool IsAvailable => versions.IsAvailable;

    /// <summary>Kept versions, newest first. Empty when no file of the App was ever kept.</summary>
    public async Task<IReadOnlyList<AppVersionSet>> ListAsync(string folder, string app, CancellationToken ct = default)
    {
        var (store, appDir) = Locate(folder, app);
        var sets = await ReadSetsAsync(store, app, appDir, ct);

        return sets
            .Select(kv => new AppVersionSet(kv.Key, kv.Value.Label, TimeOf(kv.Key), kv.Value.Files.Count))
            // A set's Id is a UTC timestamp plus random hex,
            // so the ordinal sort is the chronological one.
            .OrderByDescending(s => s.Id, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// The version of every file in <paramref name="app"/> as it is right now,
    /// under one label. The label falls back to the time kept, UTC.
    /// </summary>
    public Task<AppVersionSet> KeepAsync(string folder, string app, string? label, CancellationToken ct = default)
        => KeepAsync(folder, app, label, reuseKept: false, ct);

    private async Task<AppVersionSet> KeepAsync(string folder, string app, string? label, bool reuseKept, CancellationToken ct)
    {
        var (store, appDir) = Locate(folder, app);
        // One file past the limit is enough to reject the App, so the walk stops there instead of
        // listing the whole tree.
        var files = Directory.EnumerateFiles(appDir, "*", SearchOption.AllDirectories).Take(MaxFiles + 1).ToList();
        if (files.Count == 0)
        {
            throw new FileVersionException("empty_app", $"{app} has no files to keep.");
        }
        if (files.Count > MaxFiles)
        {
            throw new FileVersionException("too_many_files", $"{app} has more than {MaxFiles} files; a kept version holds up to {MaxFiles}.");
        }

        var now = DateTimeOffset.UtcNow;
        // The id is the 18-character UTC timestamp, a dash, then the first 4 hex digits of the
        // Guid, 23 characters in all. The fixed-width digits keep ordinal order chronological, and
        // the hex separates two versions kept in the same millisecond.
        var id = $"{now.UtcDateTime:yyyyMMdd'T'HHmmssfff}-{Guid.NewGuid():N}"[..23];
        var kept = Clean(label) ?? "Kept " + now.UtcDateTime.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + " UTC";
        var meta = new Dictionary<string, string>
        {
            ["app"] = app,
            [SetPrefix + id] = kept,
        };

        // Keys are full paths compared ignoring case, matching the file maps built in
        // ReadSetsAsync, so the reuse check below compares like with like.
        var latest = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in files)
        {
            // Every file is stored first; the set is tagged onto all of them at the end.
            latest[Path.GetFullPath(file)] = (await versions.SaveAsync(store, file, true, "filer", null, null, ct)).Hash;
        }

        // The check runs only after every file is saved, because it needs the hash each file has
        // now. A match must hold the same number of files and the same hash for each path.
        if (reuseKept)
        {
            // Reuse a kept version that holds exactly what is on disk now, so going
            // back repeatedly without changes does not add copies to the list.
            var match = (await ReadSetsAsync(store, app, appDir, ct))
                .Where(kv => kv.Value.Files.Count == latest.Count
                    && latest.All(f => kv.Value.Files.TryGetValue(f.Key, out var hash) && hash == f.Value))
                .OrderByDescending(kv => kv.Key, StringComparer.Ordinal)
                .Select(kv => new AppVersionSet(kv.Key, kv.Value.Label, TimeOf(kv.Key), kv.Value.Files.Count))
                .FirstOrDefault();
            if (match is not null)
            {
                return match;
            }
        }

        // Tagging comes after all saves, so a failure while storing leaves no file carrying this
        // set's key.
        foreach (var file in files)
        {
            await versions.TagAsync(store, file, meta, ct);
        }
        return new AppVersionSet(id, kept, TimeOf(id), files.Count);
    }

    /// <summary>
    /// Puts the App back the way it was under <paramref name="setId"/> — and first
    /// keeps what is there now, so going back is never the step that loses work.
    /// The outcome lists the files that were restored, relative to the App.
    /// </summary>
    public async Task<GoBackOutcome> GoBackAsync(string folder, string app, string setId, CancellationToken ct = default)
    {
        // Called for its checks and the store; the App directory is not needed here.
        var (store, _) = Locate(folder, app);
        // Read the set's label and membership BEFORE touching anything, so the
        // version being kept just now is never mistaken for the one being returned to.
        var target = (await ListAsync(folder, app, ct)).FirstOrDefault(s => string.Equals(s.Id, setId, StringComparison.Ordinal))
            ?? throw new FileVersionException("set_not_found", "That version is not kept any more.");

        // Keep what is on disk now, reusing an identical kept version.
        var before = await KeepAsync(folder, app, "Before going back to " + target.Label, reuseKept: true, ct);
        // Files are rewound by the set's own key, the one every file of that version was tagged
        // with.
        var rewound = await versions.RewindAsync(store, SetPrefix + target.Id, target.Label, ct);

        var appRoot = Path.Combine(AppUndoService.ArtifactsDir(folder), app);
        var restored = (rewound.Items ?? [])
            .Where(i => i.Restored)
            .Select(i => Path.GetRelativePath(appRoot, i.Path))
            .ToList();
        return new GoBackOutcome(target, before, restored);
    }

    private (string Store, string AppDir) Locate(string folder, string app)
    {
        if (!versions.IsAvailable)
        {
            throw new FileVersionException("unavailable", "File versioning is not available: its engine is not installed with Filer.");
        }
        // App is a name under the artifacts folder and nothing more; the
        // resolved path is also checked to stay under that folder.
        if (string.IsNullOrWhiteSpace(folder) || string.IsNullOrWhiteSpace(app)
            || app is "." or ".." || app.IndexOfAny(['/', '\\', ':']) >= 0 || app != app.Trim())
        {
            throw new FileVersionException("bad_request", "Say which folder and which App.");
        }

        var artifacts = Path.GetFullPath(AppUndoService.ArtifactsDir(folder));
        var appDir = Path.GetFullPath(Path.Combine(artifacts, app));
        if (!IsUnder(appDir, artifacts) || !Directory.Exists(appDir))
        {
            throw new FileVersionException("app_not_found", "There is no App named " + app + " in this folder.");
        }
        // The store belongs to the folder, not the App; ReadSetsAsync narrows it to this App by
        // path.
        return (FileVersionService.StoreFor(folder), appDir);
    }

    /// <summary>
    /// Every kept version of an App: the set annotations on files tagged with
    /// the App that lie inside its folder, grouped by set id.
    /// </summary>
    private async Task<Dictionary<string, (string Label, Dictionary<string, string> Files)>> ReadSetsAsync(string store, string app, string appDir, CancellationToken ct)
    {
        // set id → (label, full file path → the hash that version holds)
        var sets = new Dictionary<string, (string Label, Dictionary<string, string> Files)>(StringComparer.Ordinal);
        // With no store directory, nothing was ever kept, so the search is skipped.
        if (!Directory.Exists(store))
        {
            return sets;
        }

        var found = await versions.FindAsync(store, "app", app, ct);
        // The store serves the whole folder, so the app tag alone is not enough; only files inside
        // this App's directory count.
        foreach (var match in found.Where(m => IsUnder(m.Path, appDir)))
        {
            foreach (var (key, raw) in match.Version.Meta ?? new Dictionary<string, string>())
            {
                if (!key.StartsWith(SetPrefix, StringComparison.Ordinal))
                {
                    continue;
                }
                var id = key[SetPrefix.Length..];
                if (!sets.TryGetValue(id, out var set))
                {
                    // The label comes from whichever file is met first; every file of one set was
                    // tagged with the same meta, so they agree.
                    sets[id] = set = (raw, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));
                }
                set.Files[Path.GetFullPath(match.Path)] = match.Version.Hash;
            }
        }
        return sets;
    }

    private static bool IsUnder(string path, string dir)
    {
        var full = Path.GetFullPath(path);
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(dir));
        // The separator is appended so a sibling whose name merely starts with the same text is
        // not counted as inside, and the directory itself is not under itself.
        return full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    private static string? Clean(string? label)
    {
        if (string.IsNullOrWhiteSpace(label))
        {
            return null;
        }
        // Line breaks become single spaces and each line is trimmed, so "a\r\n  b" becomes "a b".
        // Cutting at the limit and trimming can leave fewer than 120 characters.
        var collapsed = string.Join(' ', label.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        return collapsed.Length <= MaxLabelLength ? collapsed : collapsed[..MaxLabelLength].TrimEnd();
    }

    /// <summary>
    /// Only the first 15 characters are read, so milliseconds are dropped. An id that does not
    /// parse gives MinValue instead of throwing.
    /// </summary>
    private static DateTimeOffset TimeOf(string id)
        => id.Length >= 15
           && DateTime.TryParseExact(id[..15], "yyyyMMdd'T'HHmmss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var time)
            ? new DateTimeOffset(time, TimeSpan.Zero)
            : DateTimeOffset.MinValue;

    /// <param name="Time">Kept in UTC, which is what the id already is.</param>
    public sealed record AppVersionSet(string Id, string Label, DateTimeOffset Time, int Files);

    /// <param name="KeptBefore">What the App looked like at the moment of going back.</param>
    public sealed record GoBackOutcome(AppVersionSet Went, AppVersionSet KeptBefore, IReadOnlyList<string> Restored);
}
