namespace DalraDex.Mcp.WorkingAgent.SelfHealing;

/// <summary>
/// Identifies executions stuck in <see cref="AgentExecutionStatus.Running"/> past a
/// per-execution timeout threshold. Pure: no clock source, I/O, or store access — the caller
/// supplies <c>now</c> explicitly, so the same input always yields the same output.
/// </summary>
public static class StuckExecutionDetector
{
    /// <summary>
    /// Returns the subset of <paramref name="executions"/> that are Running and have been
    /// running for longer than <paramref name="threshold"/> relative to <paramref name="now"/>.
    /// Empty when nothing is stuck.
    /// </summary>
    public static IReadOnlyList<AgentExecutionEntry> FindStuck(
        IReadOnlyList<AgentExecutionEntry> executions,
        TimeSpan threshold,
        DateTimeOffset now)
    {
        var stuck = new List<AgentExecutionEntry>();
        foreach (var execution in executions)
        {
            // Strictly greater, so a run aged exactly the threshold is not yet stuck. Age counts
            // from TriggeredAt, so a run triggered after now is never stuck.
            if (execution.Status == AgentExecutionStatus.Running && now - execution.TriggeredAt > threshold)
            {
                stuck.Add(execution);
            }
        }
        // The entries returned are the same objects passed in, so a caller's changes to them show
        // in its own list.
        return stuck;
    }
}
