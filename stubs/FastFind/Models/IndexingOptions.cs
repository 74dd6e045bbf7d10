// A small replacement of the FastFind package, which no registry here serves: only the members Filer calls.
namespace FastFind.Models;

/// <summary>
/// What a walk indexes. Roots are <see cref="SpecificDirectories"/> plus the root of each of
/// <see cref="DriveLetters"/>; with neither, the whole machine (every fixed drive, or <c>/</c>).
/// </summary>
public sealed class IndexingOptions
{
    public List<string> ExcludedPaths { get; set; } = [];
    public List<string> ExcludedExtensions { get; set; } = [];
    public bool IncludeHidden { get; set; }
    public bool IncludeSystem { get; set; }
    public bool CollectFileMetadata { get; set; }
    public bool EnableMonitoring { get; set; } = true;
    public ThreadPriority IndexingPriority { get; set; } = ThreadPriority.BelowNormal;

    /// <summary>How many roots are walked at once.</summary>
    public int ParallelThreads { get; set; } = 1;

    public int MaxFileCount { get; set; } = int.MaxValue;
    public List<char> DriveLetters { get; set; } = [];
    public List<string> SpecificDirectories { get; set; } = [];

    public static IndexingOptions CreateDefault() => new();
}

public sealed class IndexingStatistics
{
    /// <summary>UTC time the index last changed, by a walk or a change event.</summary>
    public DateTime LastUpdateTime { get; init; }
}
