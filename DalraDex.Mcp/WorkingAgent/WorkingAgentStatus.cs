namespace DalraDex.Mcp.WorkingAgent;

/// <summary>
/// Three agent statuses; an unset value defaults to Active, the zero member.
/// </summary>
public enum WorkingAgentStatus
{
    Active,
    Paused,
    Error,
}
