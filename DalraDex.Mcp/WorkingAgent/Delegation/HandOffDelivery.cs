using System.Collections.Concurrent;

namespace DalraDex.Mcp.WorkingAgent.Delegation;

/// <summary>
/// Moves the files a trigger rule hands to another folder's rules.
/// </summary>
/// <param name="now">The clock that the "moved just now" marks are measured against.</param>
/// <remarks>
/// <para>
/// This class moves the file that was named to the folder the target
/// declared, under the FILE'S WHOLE NAME, and changes nothing else about it.
/// A hand-off is a move, not a copy: Filer does not keep two copies of
/// someone's file.
/// </para>
/// <para>
/// A managed folder's own watcher must not read the moment a file leaves, or
/// arrives, as a change its own rules still have to run on. Every file this
/// class moves is marked first, under both its old and its new path, and
/// <see cref="WithoutDelivered"/> leaves marked files out.
/// </para>
/// </remarks>
public sealed class HandOffDelivery(Func<DateTimeOffset>? now = null)
{
    /// <summary>How long after a move the paths it touched are not run against.</summary>
    /// <remarks>
    /// Marks older than this are dropped the next time changes are filtered.
    /// </remarks>
    public static readonly TimeSpan MarkWindow = TimeSpan.FromMinutes(2);

    private readonly Func<DateTimeOffset> _now = now ?? (() => DateTimeOffset.UtcNow);

    /// <summary>
    /// Keys are full paths compared case-insensitively, so a change reported under different casing
    /// still counts as marked.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTimeOffset> _marks =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Moves each named file into the folder, keeping its name and never overwriting.</summary>
    /// <returns>
    /// <see cref="Result.Delivered"/> is where each landed file ACTUALLY is, because
    /// the file that shares a name with the one already there has lost the
    /// name it arrived under. <see cref="Result.NotDelivered"/> carries the reason a
    /// file did not move.
    /// </returns>
    /// <remarks>
    /// The file lands directly in <paramref name="targetFolder"/>: the relative
    /// structure it had under <paramref name="parentFolder"/> is dropped. A path
    /// that names a directory is skipped.
    /// </remarks>
    public Result Deliver(
        string parentFolder,
        IEnumerable<string> relativePaths,
        string targetFolder)
    {
        // Trailing separators are trimmed so that exactly one is added below. Without the trim,
        // "C:\a\" would become "C:\a\\" and no source would ever match it.
        var root = Path.GetFullPath(parentFolder).TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar);
        // The separator is part of the prefix, so "C:\ab\x" does not pass as inside "C:\a". The
        // parent folder itself also fails the check.
        var rootWithSeparator = root + Path.DirectorySeparatorChar;

        var delivered = new List<string>();
        var notDelivered = new List<(string Path, string Reason)>();
        foreach (var relativePath in relativePaths)
        {
            // GetFullPath resolves "..", so "../x" ends up outside the root and is refused below.
            // A rooted relative path replaces the parent in Combine and is caught by the same
            // check.
            var source = Path.GetFullPath(Path.Combine(
                parentFolder, relativePath.Replace('/', Path.DirectorySeparatorChar)));
            if (!source.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase))
            {
                notDelivered.Add((source, "It is not inside the handing folder."));
                continue;
            }

            // A directory is skipped without a reason, so it appears in neither result list.
            if (Directory.Exists(source))
                continue;

            // Checked again here, not left to whoever named the path: a
            // delivery list can carry a `.git` or another path Filer never
            // touches. Said, and NOT moved: the item never reaches the destination.
            var denial = Security.PathDenylist.GetDenialReason(source);
            if (denial is not null)
            {
                notDelivered.Add((source, $"Filer never moves this kind of file ({denial})."));
                continue;
            }

            if (!File.Exists(source))
            {
                notDelivered.Add((source, "The file is no longer there."));
                continue;
            }

            // The free name is only checked, not reserved. If something takes it before the move,
            // File.Move does not overwrite: it throws IOException, which is caught below.
            var target = FreeName(targetFolder, Path.GetFileName(source));
            // Both names, for the mark window: the file was deliberately
            // handed to this folder, and there is nothing for either folder's
            // rules to do about a file that has just been moved.
            Mark(source);
            Mark(target);
            try
            {
                File.Move(source, target);
                delivered.Add(target);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Saying so is all the feedback the caller gets: the run
                // itself does not fail because one file could not go.
                notDelivered.Add((source, $"It could not be moved: {ex.Message}"));
            }
        }

        return new Result(delivered, notDelivered);
    }

    /// <summary>
    /// The changes to a folder, with the ones caused by a recent hand-off taken out.
    /// </summary>
    /// <remarks>
    /// Without it the run would act on a file it did not come for: the folder
    /// a file was handed to, or the one it left, would wake up on that move.
    /// Expired marks are dropped first.
    /// </remarks>
    public List<FileChangeInfo> WithoutDelivered(IReadOnlyList<FileChangeInfo> changes)
    {
        // The clock is read once, so every mark is compared against the same instant.
        var now = _now();
        // Removing entries while enumerating a ConcurrentDictionary does not throw.
        foreach (var (path, until) in _marks)
            if (until <= now)
                _marks.TryRemove(path, out _);

        // A match does not consume the mark. Every change on that path within the window is
        // dropped, not just the first one.
        return changes.Where(c => !_marks.ContainsKey(Normalize(c.Path))).ToList();
    }

    /// <summary>
    /// Marking a path again restarts its window: a move at 10:00 keeps the path marked until 10:02.
    /// </summary>
    private void Mark(string path) => _marks[Normalize(path)] = _now() + MarkWindow;

    private static string Normalize(string path) => Path.GetFullPath(path);

    /// <summary>The first of basis, basis (2), basis (3)... that is free.</summary>
    /// <remarks>
    /// A folder of that name counts as taken too. A name collision is the one
    /// thing this move may not spend a decision on.
    /// </remarks>
    internal static string FreeName(string folder, string fileName)
    {
        var plain = Path.Combine(folder, fileName);
        if (!File.Exists(plain) && !Directory.Exists(plain))
            return plain;

        // For example, "report.tar.gz" gives basis "report.tar" and extension ".gz", so the next
        // try is "report.tar (2).gz". A name with no extension gives "notes (2)".
        var basis = Path.GetFileNameWithoutExtension(fileName);
        var extension = Path.GetExtension(fileName);
        // There is no upper bound: the loop ends at the first name that is neither a file nor a
        // folder.
        for (var n = 2;; n++)
        {
            plain = Path.Combine(folder, $"{basis} ({n}){extension}");
            if (!File.Exists(plain) && !Directory.Exists(plain))
                return plain;
        }
    }

    /// <param name="Delivered">Where each file that moved actually is.</param>
    /// <param name="NotDelivered">Each file that did not move, and why.</param>
    public sealed record Result(
        IReadOnlyList<string> Delivered,
        IReadOnlyList<(string Path, string Reason)> NotDelivered);
}
