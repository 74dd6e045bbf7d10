namespace DalraDex.Rag.Media.Worker;

/// <summary>
/// The exception a dead worker surfaces as, with its exit code and the tail of its error output.
/// </summary>
public sealed class MediaWorkerCrashedException(int? exitCode, string? stderrTail)
    : Exception(stderrTail is null
        ? $"The transcription worker exited unexpectedly (exit code {exitCode?.ToString() ?? "unknown"})."
        : $"The transcription worker exited unexpectedly (exit code {exitCode?.ToString() ?? "unknown"}): {stderrTail}")
{
    public int? ExitCode { get; } = exitCode;
    /// <summary>
    /// StderrTail is never null: a missing tail becomes an empty string here, while the message
    /// drops the colon part altogether.
    /// </summary>
    public string StderrTail { get; } = stderrTail ?? "";
}
