/*
 * Compares absolute paths for equality and for ancestry, and reads the directory listing on disk
 * only when two paths differ in letter case alone. Same puts both paths into full form and removes
 * any trailing separator before comparing them. It then rebuilds each path from the names found on
 * disk. IsUnder walks up the parent chain and calls Same at each level.
 */
namespace DalraDex.Mcp.Endpoints;

using System;
using System.IO;
using System.Linq;

/// <summary>
/// 絶対パス比較用の正規化。
/// 完全一致なら同一、大小文字を無視しても異なれば別物。
/// 大小文字だけが異なる場合は、ディスク上の実際の綴りに寄せてから比べる。
/// </summary>
internal static class VolumePath
{
    // ルートから順に各要素をディスク上の綴りへ置き換える。
    // 一意に定まらない要素や列挙できない要素は入力の綴りのまま残す。
    private static string OnDiskSpelling(string fullPath)
    {
        var root = Path.GetPathRoot(fullPath) ?? "";
        // The root is upper-cased rather than looked up, so drive letters that differ only in case
        // match.
        var current = root.ToUpperInvariant();
        var remainder = fullPath[root.Length..];
        var elements = remainder.Split(
            Path.DirectorySeparatorChar,
            StringSplitOptions.RemoveEmptyEntries);

        foreach (var element in elements)
        {
            var candidate = Path.Combine(current, element);
            var canonicalElement = element;

            try
            {
                // Every entry matching without regard to case is collected; on a case-sensitive
                // volume holding both "Data" and "data" there are two matches, so the input
                // spelling is kept.
                var exactNames = Directory
                    .EnumerateFileSystemEntries(current)
                    .Select(Path.GetFileName)
                    .Where(name => string.Equals(name, element, StringComparison.OrdinalIgnoreCase))
                    .ToList();

                if (exactNames.Count == 1
                    && exactNames[0] != element
                    && (File.Exists(candidate) || Directory.Exists(candidate)))
                {
                    canonicalElement = exactNames[0];
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                canonicalElement = element;
            }

            current = Path.Combine(current, canonicalElement);
        }

        return current;
    }

    internal static bool Same(string a, string b)
    {
        var na = Path.TrimEndingDirectorySeparator(Path.GetFullPath(a));
        var nb = Path.TrimEndingDirectorySeparator(Path.GetFullPath(b));
        // An exact match returns without any disk access.
        if (string.Equals(na, nb, StringComparison.Ordinal))
        {
            return true;
        }
        // Paths that differ beyond case cannot become equal through respelling.
        if (!string.Equals(na, nb, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return string.Equals(OnDiskSpelling(na), OnDiskSpelling(nb), StringComparison.Ordinal);
    }

    /// <summary>
    /// path が folder の配下にあるか（path 自身が folder と同じ場合は含まない）。
    /// </summary>
    internal static bool IsUnder(string path, string folder)
    {
        // Checking starts at the parent, so a path equal to folder returns false. For path C:\a\b
        // and folder C:\a, the first dir is C:\a, which returns true. The loop ends once
        // GetDirectoryName runs out at the root.
        for (var dir = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)));
             !string.IsNullOrEmpty(dir);
             dir = Path.GetDirectoryName(dir))
        {
            if (Same(dir, folder))
            {
                return true;
            }
        }
        return false;
    }
}
