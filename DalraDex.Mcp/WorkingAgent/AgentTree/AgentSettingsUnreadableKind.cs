/*
 * Three kinds of unreadable agent settings; Read is the zero default.
 */
namespace DalraDex.Mcp.WorkingAgent.AgentTree;

public enum AgentSettingsUnreadableKind
{
    Read,
    Parse,
    Shape,
}
