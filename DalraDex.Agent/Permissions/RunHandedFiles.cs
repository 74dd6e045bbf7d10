namespace DalraDex.Agent.Permissions;

/// <summary>
/// Files a succeeded <c>hand_off</c> has delivered during this run, each with
/// who it went to — shared across the run's tool invocations, as
/// <see cref="RunSavedFiles"/> is for files the run wrote.
/// </summary>
public sealed class RunHandedFiles
{
    private readonly Lock _gate = new();
    /// <summary>
    /// Keyed by canonical full path, ignoring case. Handing off the same path again replaces its
    /// recorded destination.
    /// </summary>
    private readonly Dictionary<string, string?> _paths = new(StringComparer.OrdinalIgnoreCase);

    public void Add(string path, string? handedTo)
    {
        var full = Canonical(path);
        if (full is null)
        {
            return;
        }

        using (_gate.EnterScope())
        {
            // Blank destinations are stored as null, so callers see one "no recipient" value.
            _paths[full] = string.IsNullOrWhiteSpace(handedTo) ? null : handedTo;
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
    /// The recorded path and destination for <paramref name="fullPath"/> or a file
    /// inside it, or null when nothing was handed off there.
    /// </summary>
    public (string Path, string? HandedTo)? Covered(string fullPath)
    {
        var canonical = Canonical(fullPath);
        if (canonical is null)
        {
            return null;
        }

        // The trailing separator stops sibling names matching: for C:\out, C:\out\a.txt is inside
        // but C:\output\a.txt is not.
        var prefix = canonical + Path.DirectorySeparatorChar;

        using var _ = _gate.EnterScope();
        if (_paths.TryGetValue(canonical, out var handedTo))
        {
            return (canonical, handedTo);
        }

        // An exact match wins. Otherwise the first recorded file under the directory is returned,
        // in dictionary order.
        foreach (var (path, to) in _paths)
        {
            if (path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return (path, to);
            }
        }

        return null;
    }

    private static string? Canonical(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        try
        {
            // Trimming makes C:\out\ and C:\out one key. Malformed paths give null and are ignored
            // rather than thrown.
            return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }
    }
}
