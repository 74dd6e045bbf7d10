using DalraDex.IO;

using IronHive.Agent.Invocation;

namespace DalraDex.Agent.Tools;

/// <summary>
/// Per-call budget instrumentation for tools that drive a <see cref="BoundedFileWalk"/>.
/// Reports walk counters through <see cref="ToolCallStats"/>.
/// </summary>
internal static class WalkStats
{
    /// <summary>
    /// These strings are the values reported under "stoppedBy".
    /// </summary>
    internal const string StoppedByBudget = "budget";

    internal const string StoppedByResults = "results";

    internal const string StoppedByNone = "none";

    /// <summary>
    /// Reports a completed walk's entries-visited count, optional span bytes,
    /// and the stopping condition that ended it.
    /// </summary>
    internal static void Report(BoundedFileWalk walk, long? bytesRead = null, string? stoppedBy = null)
    {
        // This counter is always reported, even when the walk visited nothing.
        ToolCallStats.Report("entriesVisited", (long)walk.Visited);

        if (bytesRead is { } bytes)
        {
            ToolCallStats.Report("bytesRead", bytes);
        }

        // An explicit stoppedBy overrides everything. Otherwise any non-null StoppedBecause is
        // reported as budget, whatever its actual value.
        ToolCallStats.Report("stoppedBy",
            stoppedBy ?? (walk.StoppedBecause is null ? StoppedByNone : StoppedByBudget));
    }
}
