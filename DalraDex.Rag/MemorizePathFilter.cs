namespace DalraDex.Rag;

using System.IO;

/// <summary>
/// Whether a file may be admitted into the knowledge store.
/// <para>
/// <b>Dot-prefixed paths are never ingested.</b> They are invisible to File Explorer and
/// to <c>dir</c>, so they are kept out of the store as well.
/// </para>
/// <para>
/// The ingest walk applies this at the directory level *before* descending, so a
/// <c>.git</c> or <c>node_modules</c> tree is <i>pruned</i>, not walked-then-filtered.
/// </para>
/// </summary>
public static class MemorizePathFilter
{
    // Build-output and system directories that must be pruned, not walked. The dot-prefix
    // rule already covers .git/.svn/.hg/.vs/.idea/.vscode; these are the non-dot ones.
    private static readonly HashSet<string> ExcludedDirectoryNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "node_modules",
        "bower_components",
        "__pycache__",
        "bin",
        "obj",
        "$RECYCLE.BIN",
        "System Volume Information",
        "Recovery",
    };

    /// <summary>
    /// <c>true</c> for a name that starts with <c>.</c> — the one rule, applied to a file
    /// name and to each directory segment. The empty name is not dot-prefixed.
    /// </summary>
    public static bool IsDotPrefixName(string name) =>
        name.Length > 0 && name[0] == '.';

    /// <summary>
    /// <c>true</c> when a directory must be pruned if met during an ingest walk.
    /// </summary>
    public static bool IsExcludedDirectory(string directoryName) =>
        IsDotPrefixName(directoryName) || ExcludedDirectoryNames.Contains(directoryName);

    /// <summary>
    /// Whether any ancestor directory of <paramref name="filePath"/>, relative to the
    /// watched folder, is one an ingest walk prunes. Walks prune while descending, so a
    /// file directly under a pruned directory is never visited — this is the same rule
    /// for callers that pass explicit paths instead of a root.
    /// </summary>
    public static bool HasExcludedAncestor(string filePath, string basePath)
    {
        // Path.GetRelativePath hands back the target path itself when it cannot be reached from
        // basePath, for example on another drive.
        var relative = Path.GetRelativePath(basePath, filePath);
        if (Path.IsPathRooted(relative)) return true; // escapes basePath
        // RemoveEmptyEntries drops the empty pieces that doubled or trailing separators would
        // otherwise produce.
        var segments = relative.Split(
            new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar },
            StringSplitOptions.RemoveEmptyEntries);

        // Every segment BEFORE the last is a directory; the last is the file itself.
        for (var i = 0; i < segments.Length - 1; i++)
        {
            if (IsExcludedDirectory(segments[i])) return true;
        }
        // A file directly inside basePath has a single segment and so has no ancestor to test.
        return false;
    }

    /// <summary>
    /// Enumerate files under <paramref name="rootPath"/>, pruning excluded directories
    /// while descending. <c>AttributesToSkip</c> covers Hidden/System entries that carry no
    /// dot prefix — an invisible or system-owned file is never user content.
    /// </summary>
    public static IEnumerable<string> EnumerateFilesExcluding(string rootPath, bool recursive)
    {
        // The walk recurses by hand so it can prune, which is why RecurseSubdirectories is off.
        // AttributesToSkip applies to directories too, so Hidden or System directories are never
        // descended into.
        var enumOptions = new EnumerationOptions
        {
            IgnoreInaccessible = true,
            RecurseSubdirectories = false,
            AttributesToSkip = FileAttributes.Hidden | FileAttributes.System,
        };

        var dirs = new Queue<string>();
        // The root itself is never tested against the exclusion rules, so a root named "bin" is
        // still walked.
        dirs.Enqueue(rootPath);

        while (dirs.Count > 0)
        {
            var dir = dirs.Dequeue();

            IEnumerable<string> files;
            try
            {
                // A directory that vanished or is denied is skipped, and the walk goes on with the
                // rest of the queue.
                files = Directory.EnumerateFiles(dir, "*", enumOptions);
            }
            catch (UnauthorizedAccessException) { continue; }
            catch (IOException) { continue; }

            // A directory's files are yielded before its subdirectories are listed. The iterator
            // is lazy, so a caller that stops early leaves the rest of the tree unwalked.
            foreach (var file in files)
                yield return file;

            // Without recursion only the root's own files are returned.
            if (!recursive)
                continue;

            IEnumerable<string> subdirs;
            try
            {
                // If listing subdirectories fails, the files already yielded for this directory
                // stand.
                subdirs = Directory.EnumerateDirectories(dir, "*", enumOptions);
            }
            catch (UnauthorizedAccessException) { continue; }
            catch (IOException) { continue; }

            foreach (var subdir in subdirs)
            {
                // Prune BEFORE descending.
                if (!IsExcludedDirectory(Path.GetFileName(subdir)))
                    dirs.Enqueue(subdir);
            }
        }
    }
}
