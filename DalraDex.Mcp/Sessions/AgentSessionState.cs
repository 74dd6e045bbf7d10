/*
 * Seven session states; Pending is zero, so an unset state reads as Pending.
 */
namespace DalraDex.Mcp.Sessions;

public enum AgentSessionState
{
    Pending,
    Spawning,
    Starting,
    Running,
    AwaitingHitl,
    Ended,
    Error,
}
