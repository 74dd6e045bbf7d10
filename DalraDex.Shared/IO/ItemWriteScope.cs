namespace DalraDex.IO;

/// <summary>
/// The id-addressed write set of one run: the names other rules own (foreign, never written), and
/// for an item run the names it may write (its items, the outputs its rules expect, and any name
/// derived from one of its items). Paths are compared in full, relative ones resolved against the root.
/// </summary>
public sealed class ItemWriteScope
{
    private readonly string _root;
    private readonly string[] _foreign;
    private readonly string[] _writeOnly;
    private readonly string[] _items;

    public ItemWriteScope(
        string root,
        IEnumerable<string>? foreign,
        IEnumerable<string>? writeOnly,
        IEnumerable<string>? items)
    {
        // A full root makes relative paths resolve against it rather than against the process's
        // current directory.
        _root = Path.GetFullPath(root);
        _foreign = Resolve(foreign);
        _writeOnly = Resolve(writeOnly);
        _items = Resolve(items);
    }

    /// <summary>Whether the scope restricts nothing: no foreign names and no write-only set.</summary>
    public bool IsEmpty => _foreign.Length == 0 && _writeOnly.Length == 0;

    /// <summary>Why a write to <paramref name="path"/> is refused by either rule; <c>null</c> when allowed.</summary>
    public string? Refusal(string path) => ForeignRefusal(path) ?? NotOwnRefusal(path);

    /// <summary>The refusal for a path another rule owns; <c>null</c> when it is not one.</summary>
    public string? ForeignRefusal(string path)
    {
        var full = Full(path);
        // The check covers everything at or under the path, so a foreign folder covers its whole
        // subtree.
        return _foreign.Any(f => IsAtOrUnder(full, f))
            ? $"Access denied: '{path}' is the output of another rule in this folder, so this run does not write it."
            : null;
    }

    /// <summary>
    /// The refusal for a path outside an item run's own names; <c>null</c> when the run writes freely
    /// or the path is its item, an expected output, or a name derived from one of its items.
    /// </summary>
    public string? NotOwnRefusal(string path)
    {
        // No write-only set means this is not an item run. Items are then ignored and only the
        // foreign rule applies.
        if (_writeOnly.Length == 0)
            return null;

        var full = Full(path);
        // Write-only paths also cover their subtrees. Derived names are checked against the items
        // only, not against the expected outputs.
        if (_writeOnly.Any(w => IsAtOrUnder(full, w)) || _items.Any(i => IsDerivedOutput(i, full)))
            return null;

        return $"Access denied: '{path}' is not this run's to write. This run works on " +
               string.Join(", ", _writeOnly.Select(w => "'" + Path.GetFileName(w) + "'")) +
               " and writes only those files and the outputs named after them.";
    }

    /// <summary>
    /// Whether <paramref name="output"/> is named after <paramref name="item"/>: its file name is the
    /// item's name without extension, followed by an extension or a separator
    /// (<c>report.pdf</c> → <c>report.md</c>, <c>report.summary.md</c>, <c>report_ko.pdf</c>).
    /// </summary>
    public static bool IsDerivedOutput(string item, string output)
    {
        var stem = Path.GetFileNameWithoutExtension(item);
        var name = Path.GetFileName(output);
        // For item "report.pdf" the stem is "report": "report.md" and "report_ko.pdf" pass,
        // "reports.md" fails, and "report" alone fails for not being longer. An item whose whole
        // name is an extension, such as ".env", has an empty stem and derives nothing.
        return stem.Length > 0
               && name.Length > stem.Length
               && name.StartsWith(stem, StringComparison.OrdinalIgnoreCase)
               && name[stem.Length] is '.' or '_' or '-' or ' ';
    }

    /// <summary>
    /// Absolute paths stay as they are; relative ones are joined to the root.
    /// </summary>
    private string Full(string path) => Path.GetFullPath(path, _root);

    /// <summary>
    /// Blanks are dropped. Trailing separators are trimmed so IsAtOrUnder's appended separator is
    /// never doubled.
    /// </summary>
    private string[] Resolve(IEnumerable<string>? paths)
        => paths?.Where(p => !string.IsNullOrWhiteSpace(p))
               .Select(p => Path.TrimEndingDirectorySeparator(Full(p)))
               .ToArray() ?? [];

    private static bool IsAtOrUnder(string full, string target)
        => full.Equals(target, StringComparison.OrdinalIgnoreCase)
           || full.StartsWith(target + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
}
