namespace DalraDex.Mcp.WorkingAgent;

/// <summary>
/// Tagged union of events that can fire a working agent's execution.
/// Every body descends from <see cref="TriggerEnvelope"/> — the concrete
/// subtypes (<see cref="FileEvent"/>, <see cref="Schedule"/>,
/// <see cref="Manual"/>, <see cref="Inbound"/>) are the wire vocabulary.
/// </summary>
public abstract record TriggerEnvelope(string AgentId, DateTimeOffset TriggeredAt)
{
    /// <summary>
    /// One envelope can carry several file changes at once.
    /// </summary>
    public sealed record FileEvent(
        string AgentId,
        DateTimeOffset TriggeredAt,
        IReadOnlyList<FileChangeInfo> Changes)
        : TriggerEnvelope(AgentId, TriggeredAt);

    /// <summary>
    /// Fired by a cron schedule; a null Prompt means this fire carries no prompt override of its
    /// own.
    /// </summary>
    public sealed record Schedule(
        string AgentId,
        DateTimeOffset TriggeredAt,
        string ScheduleName,
        string CronExpression,
        string? Prompt = null)
        : TriggerEnvelope(AgentId, TriggeredAt);

    /// <summary>
    /// Carries nothing beyond the agent and trigger time that every envelope shares.
    /// </summary>
    public sealed record Manual(
        string AgentId,
        DateTimeOffset TriggeredAt)
        : TriggerEnvelope(AgentId, TriggeredAt);

    /// <summary>
    /// Sender and Subject may be absent and default to null; channel, plugin, message ID and
    /// content are always required.
    /// </summary>
    public sealed record Inbound(
        string AgentId,
        DateTimeOffset TriggeredAt,
        string ChannelId,
        string SourcePlugin,
        string MessageId,
        string Content,
        string? Sender = null,
        string? Subject = null)
        : TriggerEnvelope(AgentId, TriggeredAt);
}
