namespace DalraDex.Mcp.WorkingAgent;

/// <summary>
/// Log record for a single execution of a working agent.
/// </summary>
public sealed class AgentExecutionEntry
{
    /// <summary>
    /// Gets the unique execution ID.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("N");

    /// <summary>
    /// Gets the agent ID this execution belongs to.
    /// </summary>
    public required string AgentId { get; init; }

    /// <summary>
    /// Gets the timestamp when this execution was triggered.
    /// </summary>
    public DateTimeOffset TriggeredAt { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// Gets or sets the timestamp when this execution completed.
    /// </summary>
    public DateTimeOffset? CompletedAt { get; set; }

    /// <summary>
    /// Gets or sets the execution status.
    /// </summary>
    public AgentExecutionStatus Status { get; set; }

    /// <summary>
    /// Gets the trigger type: FileChanged, Schedule, or Manual.
    /// </summary>
    public required string TriggerType { get; init; }

    /// <summary>
    /// Gets or sets the schedule name (if triggered by schedule).
    /// </summary>
    public string? ScheduleName { get; set; }

    /// <summary>
    /// Gets or sets the trigger files (for file changes).
    /// </summary>
    public string? TriggerFiles { get; set; }

    /// <summary>
    /// Gets or sets a summary of actions taken.
    /// </summary>
    public string? ActionsTaken { get; set; }

    /// <summary>
    /// Gets or sets the list of tools called (deduped, insertion-ordered).
    /// </summary>
    public List<string>? ToolsCalled { get; set; }

    /// <summary>
    /// Gets or sets the per-tool-call evidence rows persisted for the
    /// execution detail surface.
    /// </summary>
    public List<ToolCallRecord>? ToolCalls { get; set; }

    /// <summary>
    /// Gets or sets the list of files written.
    /// </summary>
    public List<string>? FilesWritten { get; set; }

    /// <summary>
    /// Gets or sets the list of outbound sends.
    /// </summary>
    public List<OutboundSend>? Sent { get; set; }

    /// <summary>
    /// Gets or sets the list of fact mismatches detected.
    /// </summary>
    public List<FactMismatch>? FactMismatches { get; set; }

    /// <summary>
    /// Gets or sets the tokens used.
    /// </summary>
    public int? TokensUsed { get; set; }

    /// <summary>
    /// Gets or sets the duration in milliseconds.
    /// </summary>
    public int? DurationMs { get; set; }

    /// <summary>
    /// Gets or sets the retry count.
    /// </summary>
    public int RetryCount { get; set; }

    /// <summary>
    /// Gets or sets a warning (e.g., "Destructive operations not permitted").
    /// </summary>
    public string? Warning { get; set; }

    /// <summary>
    /// Gets or sets the machine-stable code backing <see cref="Warning"/>,
    /// so consumers can classify warnings without parsing the English sentence.
    /// </summary>
    public string? WarningCode { get; set; }

    /// <summary>
    /// Gets or sets the policy that was declared but couldn't be used,
    /// such as a preferred model that was unavailable.
    /// </summary>
    public string? ReroutedFrom { get; set; }

    /// <summary>
    /// Gets or sets the model family the run actually used, or "unknown"
    /// when it can't be said.
    /// </summary>
    public string? AnsweredBy { get; set; }

    /// <summary>
    /// Gets or sets the error message that caused this execution to fail.
    /// </summary>
    public string? FailureMessage { get; set; }

    /// <summary>
    /// Gets or sets the agent session ID for this execution.
    /// </summary>
    public string? SessionId { get; set; }
}
