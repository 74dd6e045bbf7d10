namespace DalraDex.Mcp.WorkingAgent;

/// <summary>
/// Domain object representing a scheduled execution (cron) attached to a working agent.
/// </summary>
public sealed class AgentScheduleEntry
{
    /// <summary>
    /// Gets the unique schedule ID.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("N");

    /// <summary>
    /// Gets the agent ID this schedule belongs to.
    /// </summary>
    public required string AgentId { get; init; }

    /// <summary>
    /// Gets or sets the schedule name.
    /// </summary>
    public required string Name { get; set; }

    /// <summary>
    /// Gets or sets a human-readable purpose for the schedule,
    /// shown alongside the raw cron expression.
    /// </summary>
    public string? Description { get; set; }

    /// <summary>
    /// Gets or sets the cron expression.
    /// </summary>
    public required string CronExpression { get; set; }

    /// <summary>
    /// Gets or sets an optional prompt override for this schedule.
    /// </summary>
    public string? Prompt { get; set; }

    /// <summary>
    /// Gets or sets whether this schedule is enabled.
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Gets how this schedule came to be: "template" for a
    /// suggested template the human confirmed into existence,
    /// "user" for anything created directly.
    /// </summary>
    public string? Origin { get; init; }

    /// <summary>
    /// Gets or sets the timestamp when this schedule was created.
    /// </summary>
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// Gets or sets the last-run timestamp.
    /// </summary>
    public DateTimeOffset? LastRunAt { get; set; }

    /// <summary>
    /// Gets or sets the next-run timestamp.
    /// </summary>
    public DateTimeOffset? NextRunAt { get; set; }

    /// <summary>
    /// Gets or sets the total number of times this schedule has run.
    /// </summary>
    public int TotalRuns { get; set; }

    /// <summary>
    /// Gets or sets the outcome of the most recent run: success, failed, skipped.
    /// </summary>
    public string? LastRunStatus { get; set; }

    /// <summary>
    /// Gets or sets the wall-clock duration (ms) of the most recent run.
    /// </summary>
    public int? LastRunDurationMs { get; set; }

    /// <summary>
    /// Gets or sets how many due fires were missed while the machine was
    /// off or the app was closed, awaiting acknowledgment.
    /// </summary>
    public int MissedRuns { get; set; }

    /// <summary>
    /// Gets or sets the earliest fire time inside the window currently
    /// awaiting acknowledgment.
    /// </summary>
    public DateTimeOffset? MissedFirstDueAt { get; set; }
}
