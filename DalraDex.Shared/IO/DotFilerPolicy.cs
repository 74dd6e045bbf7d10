namespace DalraDex.IO;

/// <summary>
/// Which parts of a folder's <c>.filer/</c> directory a tool may write. <c>.filer/</c> holds the
/// folder's instructions, settings and rules, which only Filer writes; generated artifacts go under
/// <c>.filer/artifacts/</c>, which stays writable.
/// </summary>
public static class DotFilerPolicy
{
    private const string DotFiler = ".filer";
    private const string Artifacts = "artifacts";

    /// <summary>
    /// Whether a path relative to a folder root may be written by a tool: anything outside
    /// <c>.filer/</c>, and <c>.filer/artifacts/</c> with everything under it.
    /// </summary>
    public static bool IsAgentWritable(string relativePath)
        => SegmentsWritable(Normalize(Segments(relativePath)));

    /// <summary>
    /// Whether a full path may be written by a tool: never inside the Filer home
    /// <paramref name="profileHome"/>, and under any folder's <c>.filer/</c> only within <c>artifacts/</c>.
    /// </summary>
    public static bool IsAgentWritableAbsolute(string fullPath, string? profileHome)
    {
        var full = Path.GetFullPath(fullPath);
        if (!string.IsNullOrWhiteSpace(profileHome))
        {
            var home = Path.TrimEndingDirectorySeparator(Path.GetFullPath(profileHome));
            // The separator is appended so a sibling such as "home2" does not count as inside
            // "home".
            if (full.Equals(home, StringComparison.OrdinalIgnoreCase)
                || full.StartsWith(home + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                return false;
        }

        // GetFullPath has already resolved "." and "..", so Normalize is not needed here.
        return SegmentsWritable(Segments(full));
    }

    /// <summary>
    /// Both separators split, and empty segments are dropped, so "a//b/" gives [a, b].
    /// </summary>
    private static string[] Segments(string path)
        => path.Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// Resolves "." and ".." so ".filer/artifacts/../rules" becomes [.filer, rules] and is refused.
    /// A leading ".." has nothing to pop and is kept.
    /// </summary>
    private static string[] Normalize(string[] segments)
    {
        var result = new List<string>();
        foreach (var s in segments)
        {
            if (s == ".")
                continue;
            if (s == ".." && result.Count > 0 && result[^1] != "..")
                result.RemoveAt(result.Count - 1);
            else
                result.Add(s);
        }

        return result.ToArray();
    }

    private static bool SegmentsWritable(string[] segments)
    {
        for (var i = 0; i < segments.Length; i++)
        {
            // A .filer segment at any depth is refused unless artifacts follows it. The .filer
            // folder itself, as the last segment, is refused.
            if (segments[i].Equals(DotFiler, StringComparison.OrdinalIgnoreCase)
                && (i + 1 >= segments.Length || !segments[i + 1].Equals(Artifacts, StringComparison.OrdinalIgnoreCase)))
                return false;
        }

        return true;
    }
}
