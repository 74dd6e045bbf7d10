using System.ComponentModel;
using System.Text;
using System.Text.RegularExpressions;
using DalraDex.Agent.Config;
using DalraDex.IO;
using DalraDex.Security;
using Microsoft.Extensions.FileSystemGlobbing;

namespace DalraDex.Agent.Tools;

/// <summary>Finding files by name pattern and by content, over the same bounded walk as ListDirectory.</summary>
public static class FileSearchTools
{
    /// <summary>
    /// This caps the printed paths or matching lines; going one past it marks the result as cut
    /// short.
    /// </summary>
    private const int MaxResults = 200;
    private const int MaxWalkEntries = 20000;
    private static readonly TimeSpan WalkDuration = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Files larger than this are skipped during a directory walk.
    /// </summary>
    private const long MaxGrepFileBytes = 4L * 1024 * 1024;

    [Description("Find files by glob pattern (e.g. **/*.cs, docs/*.md) under a folder. Returns matching paths.")]
    public static string GlobFiles(
        [Description("Glob pattern relative to the folder, e.g. **/*.pdf")] string pattern,
        [Description("Folder to search; the working folder when empty")] string? path = null,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(pattern))
            return "Error: give a glob pattern, e.g. **/*.txt";
        var refusal = DenylistedPath.Refusal(string.IsNullOrWhiteSpace(path) ? "." : path, out var root);
        if (refusal is not null)
            return refusal;
        if (!Directory.Exists(root))
            return "Error: Directory not found: " + path;

        var matcher = new Matcher(StringComparison.OrdinalIgnoreCase);
        matcher.AddInclude(pattern);
        var walk = new BoundedFileWalk(MaxWalkEntries, WalkDuration, cancellationToken);
        var recursive = pattern.Contains('/') || pattern.Contains('\\') || pattern.Contains("**", StringComparison.Ordinal);
        var files = matcher.Match(root, walk.Entries(root, recursive, FilerConfigLoader.IsFilerMarkerPath)
                .Where(e => !e.IsDirectory).Select(e => e.FullPath).ToList())
            .Files
            .Select(f => Path.GetFullPath(Path.Combine(root, f.Path)))
            .Where(f => !PathDenylist.IsDenied(f))
            .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // The header counts every match, while at most MaxResults paths are printed.
        var truncated = files.Count > MaxResults;
        WalkStats.Report(walk, stoppedBy: truncated ? WalkStats.StoppedByResults : null);

        if (files.Count == 0)
            return $"No files match '{pattern}' in {root}" + (walk.StoppedBecause is { } b ? $" (search stopped at {b})." : ".");
        var sb = new StringBuilder();
        sb.AppendLine($"{files.Count} file(s) match '{pattern}' in {root}:");
        foreach (var file in files.Take(MaxResults))
            sb.AppendLine(file);
        if (truncated)
            sb.AppendLine($"... {files.Count - MaxResults} more; narrow the pattern.");
        if (walk.StoppedBecause is { } bound)
            sb.AppendLine($"(search stopped at {bound}; name a smaller folder for a complete list)");
        return sb.ToString().TrimEnd();
    }

    [Description("Search file contents with a regular expression. Returns file:line: text for each matching line.")]
    public static string GrepFiles(
        [Description("Regular expression to look for")] string pattern,
        [Description("Folder (or file) to search; the working folder when empty")] string? path = null,
        [Description("Only files matching this glob, e.g. *.cs")] string? include = null,
        [Description("Match case exactly")] bool caseSensitive = false,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrEmpty(pattern))
            return "Error: give a pattern to search for.";
        Regex regex;
        try
        {
            // Each match may take up to one second. A timeout throws RegexMatchTimeoutException,
            // which drops the rest of that file.
            regex = new Regex(pattern, (caseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase) | RegexOptions.CultureInvariant,
                TimeSpan.FromSeconds(1));
        }
        catch (ArgumentException ex)
        {
            return $"Error: invalid regular expression: {ex.Message}";
        }
        var refusal = DenylistedPath.Refusal(string.IsNullOrWhiteSpace(path) ? "." : path, out var root);
        if (refusal is not null)
            return refusal;

        var walk = new BoundedFileWalk(MaxWalkEntries, WalkDuration, cancellationToken);
        IEnumerable<string> candidates;
        // A file named directly is searched without the MaxGrepFileBytes limit the walk applies.
        if (File.Exists(root))
            candidates = [root];
        else if (Directory.Exists(root))
            candidates = walk.Entries(root, true, FilerConfigLoader.IsFilerMarkerPath).Where(e => !e.IsDirectory && e.Length <= MaxGrepFileBytes).Select(e => e.FullPath);
        else
            return "Error: Path not found: " + path;

        var filter = new Matcher(StringComparison.OrdinalIgnoreCase);
        filter.AddInclude(string.IsNullOrWhiteSpace(include) ? "**/*" : (include.Contains('/') ? include : "**/" + include));
        var sb = new StringBuilder();
        var hits = 0;
        long bytes = 0;
        foreach (var file in candidates)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // && binds tighter than ||, so a file is skipped when it is denied, or when the
            // include glob matches neither its bare name nor its path relative to the searched
            // folder. When a single file was named, that folder is the file's own folder.
            if (PathDenylist.IsDenied(file) || !filter.Match(Path.GetFileName(file)).HasMatches && !filter.Match(Path.GetRelativePath(File.Exists(root) ? Path.GetDirectoryName(root)! : root, file)).HasMatches)
                continue;
            try
            {
                var lineNo = 0;
                foreach (var line in File.ReadLines(file))
                {
                    lineNo++;
                    // This counts characters plus one per line break, not encoded bytes.
                    bytes += line.Length + 1;
                    if (line.Contains('\0'))
                        break; // a binary file
                    if (!regex.IsMatch(line))
                        continue;
                    // The count runs one past MaxResults to mark the overflow, so the 201st match
                    // is counted but never printed.
                    if (++hits > MaxResults)
                        break;
                    sb.AppendLine($"{file}:{lineNo}: {(line.Length > 300 ? line[..300] + "…" : line.Trim())}");
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or RegexMatchTimeoutException)
            {
                // A file that cannot be read, or whose match times out, is skipped; lines already
                // printed from it stay in the result.
                continue;
            }
            if (hits > MaxResults)
                break;
        }
        WalkStats.Report(walk, bytes, hits > MaxResults ? WalkStats.StoppedByResults : null);
        if (hits == 0)
            return $"No matches for '{pattern}' in {root}.";
        if (hits > MaxResults)
            sb.AppendLine($"... more than {MaxResults} matches; narrow the pattern or the folder.");
        return sb.ToString().TrimEnd();
    }
}
