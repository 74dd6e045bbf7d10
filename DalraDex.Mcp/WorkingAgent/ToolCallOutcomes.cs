/*
 * Three lowercase tool-call outcome strings: ok, failed and unfinished.
 */
namespace DalraDex.Mcp.WorkingAgent;

public static class ToolCallOutcomes
{
    public const string Ok = "ok";
    public const string Failed = "failed";
    public const string Unfinished = "unfinished";
}
