namespace DalraDex.Mcp.Sessions;

public enum AgentSessionState
{
    Starting,
    Running,
    AwaitingHitl,
    Ended,
    Error,
}
