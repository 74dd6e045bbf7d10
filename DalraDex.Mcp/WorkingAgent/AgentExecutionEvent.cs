namespace DalraDex.Mcp.WorkingAgent;

/// <summary>
/// Event emitted during agent execution lifecycle.
/// </summary>
public sealed record AgentExecutionEvent
{
    /// <summary>
    /// AgentId, ExecutionId and Type are required, so every initializer must set all three to
    /// compile.
    /// </summary>
    public required string AgentId { get; init; }
    public required string ExecutionId { get; init; }
    public required string Type { get; init; }
    public string? Message { get; init; }
    public string? Reason { get; init; }
    /// <summary>
    /// The default is taken when the record is constructed, not when it is sent, and a `with` copy
    /// keeps the original time unless Timestamp is set again.
    /// </summary>
    public DateTimeOffset Timestamp { get; init; } = DateTimeOffset.UtcNow;
    public string? TriggerType { get; init; }
    public int? DurationMs { get; init; }
    public string? ScheduleName { get; init; }
    public string? TriggerFiles { get; init; }
    public string? ActionsTaken { get; init; }
    /// <summary>
    /// Record equality compares these collections by reference, so two events whose lists have
    /// equal contents are still unequal.
    /// </summary>
    public IReadOnlyList<string>? ToolsCalled { get; init; }
    public IReadOnlyList<ToolCallRecord>? ToolCalls { get; init; }
    public IReadOnlyList<OutboundSend>? Sent { get; init; }
    public string? Warning { get; init; }
    public IReadOnlyList<FactMismatch>? FactMismatches { get; init; }
    public string? WarningCode { get; init; }
    public IReadOnlyDictionary<string, string>? Guards { get; init; }
    public string? ReroutedFrom { get; init; }
    public string? AnsweredBy { get; init; }
    public string? FailureMessage { get; init; }
    public string? RequestId { get; init; }
    public string? Action { get; init; }
    public string? Target { get; init; }
    public string? Description { get; init; }
    public string? LogLevel { get; init; }
    public string? LogMessage { get; init; }
    public bool? Waiting { get; init; }
    public string? ChannelId { get; init; }
    public string? FolderPath { get; init; }
    public string? FolderDisplayName { get; init; }
    public List<DalraDex.Mcp.Notifications.FileChangeNotificationItem>? Changes { get; init; }

    /// <summary>
    /// When false, the UI's digest collapse filter must let this event through as-is —
    /// MCP-delivered inbound messages are a good example: they're the reason the run exists,
    /// so they must not be folded into a "Ran · empty" card, and they must not land inside
    /// the per-agent accordion either.
    /// </summary>
    public bool IsDigest { get; init; }
}
