using System.Collections.Generic;

namespace DalraDex.Mcp.WorkingAgent;

/// <summary>
/// The status strings Filer writes to schedule_history.
/// </summary>
public static class ScheduleRunStatus
{
    /// <summary>
    /// These exact strings are stored in schedule_history rows, so renaming one leaves older rows
    /// holding the previous value.
    /// </summary>
    public const string Completed = "completed";
    public const string Failed = "failed";
    public const string Unfulfilled = "unfulfilled";
    public const string Cancelled = "cancelled";
    public const string Error = "error";
    /// <summary>
    /// IsRun relies on the "skipped:" prefix. A new skip status without it would be counted as a
    /// run.
    /// </summary>
    public const string SkippedNotTriggerable = "skipped:not_triggerable";
    public const string SkippedNoInstructions = "skipped:no_instructions";

    /// <summary>
    /// `skipped:*` rows are the scheduler saying it declined, which is not a run.
    /// </summary>
    public static bool IsRun(string status) => !status.StartsWith("skipped:", System.StringComparison.Ordinal);

    /// <summary>
    /// One place that decides what a row in schedule_history should say for a run's outcome.
    /// </summary>
    public static string For(AgentExecutionStatus status) => status switch
    {
        AgentExecutionStatus.Completed => Completed,
        AgentExecutionStatus.Failed => Failed,
        AgentExecutionStatus.Unfulfilled => Unfulfilled,
        AgentExecutionStatus.Cancelled => Cancelled,
        _ => Error,
    };

    /// <summary>
    /// Every value this endpoint can write, so the caller can be checked against it.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        Completed, Failed, Unfulfilled, Cancelled, Error, SkippedNotTriggerable, SkippedNoInstructions,
    ];
}
