/*
 * Five execution statuses; Running is zero, so an unset status reads as Running.
 */
namespace DalraDex.Mcp.WorkingAgent;

public enum AgentExecutionStatus
{
    Running,
    Completed,
    Unfulfilled,
    Failed,
    Cancelled,
}
