using System.Threading;

namespace DesktopHost.Diagnostics;

/// <summary>
/// The facts the thread pool itself has always published: how much work is waiting
/// and how large the pool is.
/// </summary>
public readonly record struct ThreadPoolSnapshot(
    long PendingWorkItems,
    int ThreadCount,
    int MinWorkerThreads,
    int ProcessorCount)
{
    /// <summary>Reads the counters as they stand.</summary>
    public static ThreadPoolSnapshot Take()
    {
        // GetMinThreads also reports the completion-port minimum; only the worker minimum is kept.
        ThreadPool.GetMinThreads(out var workers, out _);
        // Max later raises only PendingWorkItems and ThreadCount; MinWorkerThreads and
        // ProcessorCount keep this first reading.
        return new ThreadPoolSnapshot(
            ThreadPool.PendingWorkItemCount,
            ThreadPool.ThreadCount,
            workers,
            Environment.ProcessorCount);
    }

    /// <summary>The worse of this reading and <paramref name="other"/>.</summary>
    public ThreadPoolSnapshot Max(ThreadPoolSnapshot other) =>
        this with
        {
            PendingWorkItems = Math.Max(PendingWorkItems, other.PendingWorkItems),
            ThreadCount = Math.Max(ThreadCount, other.ThreadCount),
        };
}
