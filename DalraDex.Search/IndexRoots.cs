namespace DalraDex.Search;

/// <summary>
/// The roots that FileSearchService indexes and monitors. Drive letters are normalized upper-case.
/// Empty in both collections means "index and monitor the whole machine".
/// </summary>
public sealed record IndexRoots(IReadOnlyList<char> DriveLetters, IReadOnlyList<string> SpecificDirectories)
{
    /// <summary>
    /// No drive letters and no specific directories configured.
    /// </summary>
    public static IndexRoots Empty { get; } = new([], []);
}
