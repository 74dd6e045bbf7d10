/*
 * Terminates a session, identified by its string id, asynchronously.
 */
namespace DalraDex.Mcp.WorkingAgent.SelfHealing;

public interface ISessionTerminator
{
    Task TerminateAsync(string sessionId);
}
