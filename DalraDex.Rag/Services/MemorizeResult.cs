namespace DalraDex.Rag.Services;

/// <summary>
/// The outcome of a memorize request, reported as data rather than as an exception.
/// </summary>
public sealed class MemorizeResult
{
    /// <summary>
    /// This defaults to false, so a result built without setting it reads as a failure.
    /// </summary>
    public bool Success { get; init; }
    public string? FilePath { get; init; }
    public string? EntryHash { get; init; }
    public string? Message { get; init; }
    public string? Error { get; init; }
    public long FileSizeBytes { get; init; }
    public string? Warning { get; init; }
    public string? Stage { get; init; }
    public string? Code { get; init; }
}
