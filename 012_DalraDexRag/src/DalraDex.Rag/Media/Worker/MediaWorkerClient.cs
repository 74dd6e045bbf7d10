namespace DalraDex.Rag.Media.Worker;

/// <summary>
/// The exception a dead worker surfaces as, with its exit code and the tail of its error output.
/// </summary>
public sealed class MediaWorkerCrashedException : Exception
{
    public int? ExitCode { get; }
    public string StderrTail { get; } = "";
}
