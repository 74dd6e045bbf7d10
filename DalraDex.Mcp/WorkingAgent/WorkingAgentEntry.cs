namespace DalraDex.Mcp.WorkingAgent;

/// <summary>
/// Domain object representing a working agent — a monitored folder with behavior profile.
/// </summary>
public sealed class WorkingAgentEntry
{
    /// <summary>
    /// Gets the unique agent ID.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("N");

    /// <summary>
    /// Gets or sets the absolute path to the monitored folder.
    /// </summary>
    public required string FolderPath { get; set; }

    /// <summary>
    /// Gets or sets the display name.
    /// </summary>
    public string? DisplayName { get; set; }

    /// <summary>
    /// Gets or sets the current lifecycle status.
    /// </summary>
    public WorkingAgentStatus Status { get; set; }

    /// <summary>
    /// Gets the timestamp when this agent was created.
    /// </summary>
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// Gets or sets the timestamp of the last trigger (file change or schedule fire).
    /// </summary>
    public DateTimeOffset? LastTriggeredAt { get; set; }

    /// <summary>
    /// Gets or sets the total number of agent executions.
    /// </summary>
    public int TotalRuns { get; set; }

    /// <summary>
    /// Gets or sets the model session ID.
    /// </summary>
    public string? SessionId { get; set; }
}
