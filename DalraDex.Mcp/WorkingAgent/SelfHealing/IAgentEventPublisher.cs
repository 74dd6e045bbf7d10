/*
 * Publishes an agent execution event synchronously and returns no result.
 */
namespace DalraDex.Mcp.WorkingAgent.SelfHealing;

public interface IAgentEventPublisher
{
    void Publish(AgentExecutionEvent evt);
}
