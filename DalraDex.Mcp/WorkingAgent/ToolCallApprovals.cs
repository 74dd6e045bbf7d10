/*
 * Five lowercase tool-call approval strings; TimedOut's value uses an underscore, timed_out.
 */
namespace DalraDex.Mcp.WorkingAgent;

public static class ToolCallApprovals
{
    public const string Approved = "approved";
    public const string Denied = "denied";
    public const string TimedOut = "timed_out";
    public const string Allowed = "allowed";
    public const string Refused = "refused";
}
