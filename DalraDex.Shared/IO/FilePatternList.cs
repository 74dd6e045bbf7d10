namespace DalraDex.IO;

/// <summary>
/// A list of file patterns or extensions as a person types it: <c>*.cs;*.txt</c>,
/// <c>.pdf, .docx</c>, <c>md txt</c>.
/// </summary>
public static class FilePatternList
{
    /// <summary>
    /// Space is a separator, so a pattern cannot contain one.
    /// </summary>
    private static readonly char[] Separators = [',', ';', ' ', '\t', '|'];

    /// <summary>The patterns of <paramref name="list"/>, trimmed, empty entries dropped.</summary>
    public static IEnumerable<string> Patterns(string? list)
        => string.IsNullOrWhiteSpace(list)
            ? []
            : list.Split(Separators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// The extensions <paramref name="list"/> names, each as a lower-case <c>.ext</c>, matched
    /// case-insensitively; <c>null</c> when it names none.
    /// </summary>
    public static IReadOnlySet<string>? Extensions(string? list)
    {
        var extensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pattern in Patterns(list))
        {
            // "*.cs" gives ".cs" and "md" gives ".md". "*" and "*." are left with nothing and are
            // skipped. "*.tar.gz" keeps ".tar.gz" whole.
            var ext = pattern.TrimStart('*').Trim();
            if (ext.Length == 0 || ext == ".")
                continue;
            extensions.Add((ext[0] == '.' ? ext : "." + ext).ToLowerInvariant());
        }

        // No extensions gives null, never an empty set.
        return extensions.Count == 0 ? null : extensions;
    }
}
