/*
 * Three lowercase outcome strings, held as string constants rather than an enum.
 */
namespace DalraDex.Mcp.Sessions;

public static class AgentCompletionOutcome
{
    public const string Completed = "completed";
    public const string Unfulfilled = "unfulfilled";
    public const string Failed = "failed";
}
