namespace DalraDex.Search.Models;

/// <summary>
/// Options for bounded file enumeration.
/// </summary>
public sealed record class EnumerateOptions
{
    /// <summary>
    /// Enumerate files recursively. Default true.
    /// </summary>
    public bool Recursive { get; init; } = true;

    /// <summary>
    /// Optional extension filter (with or without leading dot, case-insensitive).
    /// </summary>
    public IReadOnlyList<string>? Extensions { get; init; }

    /// <summary>
    /// Include hidden/system file attributes. Default false.
    /// </summary>
    public bool IncludeHidden { get; init; }
}
