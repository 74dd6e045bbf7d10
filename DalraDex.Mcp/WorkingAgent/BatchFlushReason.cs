/*
 * Two batch flush reasons; Quiet is zero, so an unset reason reads as Quiet.
 */
namespace DalraDex.Mcp.WorkingAgent;

public enum BatchFlushReason
{
    Quiet,
    Cap,
}
