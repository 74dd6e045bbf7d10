namespace DalraDex.Mcp.WorkingAgent;

/// <summary>
/// The operator's decision on a pending HITL tool call: <see cref="Approved"/> tells whether the
/// call may run, and <see cref="Reason"/> may say why it was refused.
/// </summary>
public sealed class AgentHitlResponseDto
{
    public required bool Approved { get; init; }

    /// <summary>
    /// Optional; it can be null even when the call is refused.
    /// </summary>
    public string? Reason { get; init; }
}
