using System.Runtime.InteropServices;

namespace DalraDex.Search;

/// <summary>
/// Indexing configuration switches and thresholds.
/// Binds to the FileSearch:Indexing section in appsettings.json.
/// </summary>
public sealed class FileSearchIndexingOptions
{
    /// <summary>
    /// Directory path prefixes skipped at enumeration time. Matched case-insensitively
    /// against the normalized (forward-slash) start of each candidate path.
    /// </summary>
    public List<string> ExcludedPaths { get; set; } = GetDefaultExcludedPaths();

    /// <summary>
    /// File extensions skipped at indexing time. A leading dot is optional ("exe" == ".exe").
    /// </summary>
    public List<string> ExcludedExtensions { get; set; } = [];

    /// <summary>
    /// Include hidden files and folders in indexing. Default false.
    /// </summary>
    public bool IncludeHidden { get; set; } = false;

    /// <summary>
    /// Include system files and folders in indexing. Default false.
    /// </summary>
    public bool IncludeSystem { get; set; } = false;

    /// <summary>
    /// Gather FileAttributes/CreationTime/LastWriteTime for each entry at enumeration time.
    /// Default false - the FastFind record already carries Size, Date Modified, and Type.
    /// </summary>
    public bool CollectFileMetadata { get; set; } = false;

    /// <summary>
    /// Subscribe to filesystem change events so the index stays current after indexing.
    /// </summary>
    public bool EnableMonitoring { get; set; } = true;

    /// <summary>
    /// Thread priority used by the indexing thread. Below Normal is a sensible default so
    /// indexing does not contend with search for CPU.
    /// </summary>
    public ThreadPriority IndexingPriority { get; set; } = ThreadPriority.BelowNormal;

    /// <summary>
    /// Number of worker threads used to parse per-drive MFTs in parallel.
    /// When null (the default), resolves to ProcessorCount / 2, floored at 1.
    /// Set an explicit value to pin it.
    /// </summary>
    public int? ParallelThreads { get; set; }

    /// <summary>
    /// Optional ceiling on indexed file count per pass. Enumeration stops gracefully once
    /// reached. Null (the default) means unlimited.
    /// </summary>
    public int? MaxFileCount { get; set; }

    /// <summary>
    /// Resolve the effective parallel thread count for indexing.
    /// Convention: explicit value wins; otherwise Max(1, Environment.ProcessorCount / 2).
    /// </summary>
    public int ResolveEffectiveParallelThreads()
    {
        // Zero and negative values count as unset, so they fall through to the computed default
        // rather than producing no worker threads.
        if (ParallelThreads is > 0)
        {
            return ParallelThreads.Value;
        }

        // Half the logical processors, never below one: 12 processors gives 6, and a single
        // processor gives 0, which is raised to 1.
        return Math.Max(1, Environment.ProcessorCount / 2);
    }

    /// <summary>
    /// Default system paths to exclude, by operating system.
    /// </summary>
    private static List<string> GetDefaultExcludedPaths()
    {
        // Entries use forward slashes to match the normalized form that ExcludedPaths is compared
        // against. Only the C: drive gets defaults on Windows.
        if (OperatingSystem.IsWindows())
        {
            return ["C:/Windows", "C:/$Recycle.Bin", "C:/System Volume Information", "C:/Recovery"];
        }

        if (OperatingSystem.IsLinux())
        {
            return ["/proc", "/sys", "/dev", "/run", "/snap", "/tmp"];
        }

        if (OperatingSystem.IsMacOS())
        {
            return ["/System", "/Library/Caches", "/private/var"];
        }

        // Any other OS starts with no exclusions, so the whole tree is eligible unless the
        // configuration adds some.
        return [];
    }
}
