using System.Text.RegularExpressions;
using DalraDex.Search.Models;

namespace DalraDex.Search;

/// <summary>
/// Matches one path against a FileSearchQuery: the name (or the full path when FileNameOnly is off)
/// against the search pattern, then the entry-kind, extension, size and modified-date filters.
/// </summary>
public static class FileNameMatcher
{
    /// <summary>Bounds each match, so a pathological pattern costs one skipped entry, not a stalled walk.</summary>
    private static readonly TimeSpan MatchTimeout = TimeSpan.FromMilliseconds(200);

    /// <summary>
    /// Builds the pattern for <paramref name="searchText"/>: a regular expression when
    /// <paramref name="useRegex"/>, a whole-name glob when the text holds <c>*</c> or <c>?</c>,
    /// else a substring. Empty text matches every name.
    /// </summary>
    /// <exception cref="ArgumentException">The text is not a valid regular expression.</exception>
    public static Regex BuildPattern(string searchText, bool useRegex, bool caseSensitive)
    {
        var text = searchText ?? string.Empty;
        // For example, "*.txt" becomes "^.*\.txt$" and "a?c" becomes "^a.c$". Without wildcards,
        // "rep" matches anywhere, as in "report.pdf". Empty text gives an empty pattern, which
        // matches everything.
        var pattern = useRegex ? text
            : text.IndexOfAny(['*', '?']) >= 0 ? "^" + Regex.Escape(text).Replace(@"\*", ".*").Replace(@"\?", ".") + "$"
            : Regex.Escape(text);
        var options = RegexOptions.CultureInvariant | (caseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase);
        return new Regex(pattern, options, MatchTimeout);
    }

    /// <summary>
    /// The result for <paramref name="path"/> when it matches <paramref name="query"/>, else null.
    /// </summary>
    /// <exception cref="IOException">The entry could not be read.</exception>
    /// <exception cref="UnauthorizedAccessException">The entry may not be read.</exception>
    /// <exception cref="RegexMatchTimeoutException">The pattern took too long on this entry.</exception>
    public static FileSearchResult? Match(string path, FileSearchQuery query, Regex pattern)
    {
        // Trimming the trailing separator makes GetFileName return a directory's own name rather
        // than an empty string.
        var fullPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        var name = Path.GetFileName(fullPath);
        // The pattern runs before any file-system access, so most entries are rejected without
        // I/O.
        if (!pattern.IsMatch(query.FileNameOnly ? name : fullPath))
        {
            return null;
        }

        FileSystemInfo entry = Directory.Exists(fullPath) ? new DirectoryInfo(fullPath) : new FileInfo(fullPath);
        // False when nothing exists at the path, such as an entry removed after it was listed.
        if (!entry.Exists)
        {
            return null;
        }

        var isDirectory = entry is DirectoryInfo;
        if (isDirectory && !query.IncludeDirectories)
        {
            return null;
        }

        // Leading dots are stripped on both sides, so "txt" and ".txt" match alike. A non-empty
        // list always excludes directories.
        if (query.Extensions is { Count: > 0 } extensions
            && (isDirectory || !extensions.Any(e => string.Equals(
                e.TrimStart('.'), entry.Extension.TrimStart('.'), StringComparison.OrdinalIgnoreCase))))
        {
            return null;
        }

        // Directories count as size 0, so a MinSize above 0 excludes them. All four bounds below
        // are inclusive.
        var size = entry is FileInfo file ? file.Length : 0;
        var modified = new DateTimeOffset(entry.LastWriteTimeUtc, TimeSpan.Zero);
        if (size < query.MinSize || size > query.MaxSize
            || modified < query.ModifiedAfter || modified > query.ModifiedBefore)
        {
            return null;
        }

        return new FileSearchResult(fullPath, name, size, modified, isDirectory);
    }
}
