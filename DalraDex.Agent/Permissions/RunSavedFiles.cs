namespace DalraDex.Agent.Permissions;

/// <summary>
/// Files the current run has successfully written, shared across every tool
/// invocation the run makes.
///
/// Recorded only as each write <i>succeeds</i>, so a file is covered only once the
/// run really wrote it.
/// </summary>
public sealed class RunSavedFiles
{
    private readonly System.Threading.Lock _gate = new();
    private readonly HashSet<string> _paths = new(StringComparer.OrdinalIgnoreCase);

    public void Add(IEnumerable<string> paths)
    {
        foreach (var path in paths)
        {
            // Each path is canonicalised before the lock. Blank or malformed entries are skipped,
            // so one bad path does not abort the batch.
            var full = Canonical(path);
            if (full is null)
            {
                continue;
            }

            // The lock is taken per path, so a concurrent Covered can see part of a batch.
            using (_gate.EnterScope())
            {
                _paths.Add(full);
            }
        }
    }

    public void Reset()
    {
        using (_gate.EnterScope())
        {
            _paths.Clear();
        }
    }

    /// <summary>
    /// Whether <paramref name="fullPath"/> is a file this run previously wrote —
    /// either the path itself, or a written file inside it. Returns the
    /// matching key, or null when the run never wrote it.
    /// </summary>
    public string? Covered(string fullPath)
    {
        var canonical = Canonical(fullPath);
        if (canonical is null)
        {
            return null;
        }

        // The separator keeps C:\output\x from counting as inside C:\out.
        var prefix = canonical + Path.DirectorySeparatorChar;

        using var _ = _gate.EnterScope();
        if (_paths.Contains(canonical))
        {
            return canonical;
        }

        // When several written files lie under the directory, any one of them may be returned.
        return _paths.FirstOrDefault(p => p.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
    }

    private static string? Canonical(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        try
        {
            // A relative path resolves against the process's current directory, so callers should
            // pass full paths.
            return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }
    }
}
