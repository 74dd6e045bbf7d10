using System.ComponentModel.DataAnnotations;

namespace DalraDex.Rag.Options;

/// <summary>
/// Configuration for large file warning thresholds.
/// </summary>
public sealed class FilerLargeFileOptions
{
    /// <summary>
    /// File size in MB above which an Information log is emitted during indexing.
    /// Defaults to 50 MB.
    /// </summary>
    [Range(1, 10_000)]
    public int WarnFileSizeMB { get; set; } = 50;
}
