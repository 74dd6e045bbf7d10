using System.IO;

namespace DalraDex.Rag;

/// <summary>
/// File path utilities for RAG operations.
/// </summary>
public static class PathHelper
{
    /// <summary>
    /// Normalizes a file path to an absolute path with environment variables expanded.
    /// </summary>
    /// <param name="filePath">Input path (may be relative or contain env variables).</param>
    /// <param name="basePath">Optional base directory the resolved path must stay within.</param>
    /// <returns>Normalized absolute path.</returns>
    public static string NormalizePath(string filePath, string? basePath = null)
    {
        // Variables are expanded first, so one that expands to a "~" path is handled too.
        // Undefined variables stay in the text unchanged.
        var expanded = Environment.ExpandEnvironmentVariables(filePath);

        // Handle Unix-style ~ for home directory
        if (expanded.StartsWith('~'))
        {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // The separator is trimmed so "~/docs" does not become the rooted "/docs", which would
            // replace home. Note that "~x" becomes home/x.
            expanded = Path.Combine(home, expanded[1..].TrimStart('/', '\\'));
        }

        // Resolve to an absolute path
        var fullPath = Path.GetFullPath(expanded);

        // If basePath specified, validate the path stays within basePath
        if (basePath is not null)
        {
            var normalizedBase = Path.GetFullPath(basePath);
            // The trailing separator stops "C:\data" from admitting "C:\database\f.txt" by plain
            // prefix match.
            if (!normalizedBase.EndsWith(Path.DirectorySeparatorChar))
                normalizedBase += Path.DirectorySeparatorChar;

            // The second test lets the base directory itself through. The comparison ignores case
            // on every platform.
            if (!fullPath.StartsWith(normalizedBase, StringComparison.OrdinalIgnoreCase)
                && !fullPath.Equals(normalizedBase.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    $"Path traversal detected: '{filePath}' resolves to '{fullPath}' which is outside allowed base '{basePath}'");
            }
        }

        return fullPath;
    }
}
