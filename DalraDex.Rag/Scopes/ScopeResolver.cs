namespace DalraDex.Rag.Scopes;

/// <summary>
/// Resolves a file path to the first named scope, in list order, that is the path itself
/// or contains it. Null when no scope matches — "matches no named scope".
/// </summary>
public static class ScopeResolver
{
    public static string? ClassifyChunkScope(string sourcePath, IReadOnlyList<string> pathScopes)
    {
        if (string.IsNullOrWhiteSpace(sourcePath) || pathScopes is null || pathScopes.Count == 0)
            return null;

        var normSource = Normalize(sourcePath);
        // Case-insensitive only on Windows, matching how paths compare there.
        var cmp = OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

        // First match wins, so list a nested scope before its parent or the parent claims its
        // files.
        foreach (var scope in pathScopes)
        {
            if (string.IsNullOrWhiteSpace(scope)) continue;
            var normScope = Normalize(scope);
            if (IsUnder(normSource, normScope, cmp))
                return normScope;
        }

        return null;
    }

    /// <summary>'/'-normalized, no trailing slash, uppercased drive letter.</summary>
    private static string Normalize(string path)
    {
        // "C:\docs\" and "c:/docs" both become "C:/docs". The normalized form, not the caller's
        // string, is what gets returned.
        var p = path.Replace('\\', '/').TrimEnd('/');
        if (p.Length >= 2 && p[1] == ':' && char.IsLetter(p[0]))
            p = char.ToUpperInvariant(p[0]) + p[1..];
        return p;
    }

    private static bool IsUnder(string source, string scope, StringComparison cmp)
    {
        if (source.Equals(scope, cmp)) return true;
        if (!source.StartsWith(scope, cmp)) return false;
        // must break at a path separator — no 'C:\docs2' matching scope 'C:\docs'
        return source.Length > scope.Length && source[scope.Length] == '/';
    }
}
