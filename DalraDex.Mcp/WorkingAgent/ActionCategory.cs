/*
 * Seven action categories; Read is zero, so an unset category reads as Read.
 */
namespace DalraDex.Mcp.WorkingAgent;

public enum ActionCategory
{
    Read,
    Notify,
    Create,
    Modify,
    Delete,
    Execute,
    External,
}
