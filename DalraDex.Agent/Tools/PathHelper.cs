namespace DalraDex.Agent.Tools;

/// <summary>
/// Utility helpers for path normalization at the tool boundary.
/// </summary>
internal static class PathHelper
{
    /// <summary>
    /// Expand environment variables and [WorkingPath:...] markers in a path,
    /// resolve to an absolute path, and validate it stays within bounds.
    /// </summary>
    /// <param name="path">The raw path (may contain %VAR%, $VAR, ~, [WorkingPath:...]).</param>
    /// <param name="basePath">
    ///   Optional base path. When provided, the resolved absolute path must
    ///   start with the full absolute form of this base, otherwise throws.
    /// </param>
    /// <returns>The normalized absolute path.</returns>
    internal static string NormalizePath(string path, string? basePath = null)
    {
        // Extract path from [WorkingPath:...] — model may copy the hint text
        // from Working Path alert instead of the actual path value.
        if (path.StartsWith("[WorkingPath:", StringComparison.OrdinalIgnoreCase))
        {
            // IndexOf finds the colon after "WorkingPath", so a drive colon inside survives, and
            // LastIndexOf lets the value itself contain ']'. For example, "[WorkingPath: C:\work]"
            // becomes "C:\work". Without a closing bracket or with empty content, the text is left
            // unchanged.
            var colonIdx = path.IndexOf(':');
            var closeIdx = path.LastIndexOf(']');
            if (colonIdx >= 0 && closeIdx > colonIdx + 1)
            {
                path = path[(colonIdx + 1)..closeIdx].Trim();
            }
        }

        // Expand environment variables
        var expanded = Environment.ExpandEnvironmentVariables(path);

        // Expand ~ to home directory
        if (expanded.StartsWith('~'))
        {
            // The rest is stripped of leading separators because Path.Combine discards the profile
            // folder when its second part is rooted, as "/docs" would be. Only a leading '~' is
            // expanded, and "~x" becomes the profile plus "x".
            expanded = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                expanded[1..].TrimStart('/', '\\'));
        }

        // Resolve to absolute
        var resolved = Path.GetFullPath(expanded);

        // Validate within base if specified
        if (basePath is not null)
        {
            // A relative base, like a relative path, resolves against the current directory.
            var fullBase = Path.GetFullPath(basePath);
            // The trailing separator stops a base of "C:\data" from accepting "C:\database".
            if (!fullBase.EndsWith(Path.DirectorySeparatorChar))
                fullBase += Path.DirectorySeparatorChar;

            // The base directory itself is allowed. Comparison ignores case.
            if (!resolved.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase) &&
                !resolved.Equals(fullBase.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    $"Path traversal detected: '{path}' resolves to '{resolved}' which is outside allowed base '{basePath}'");
            }
        }

        return resolved;
    }
}
