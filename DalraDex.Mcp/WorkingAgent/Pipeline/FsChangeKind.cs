/*
 * Four file-system change kinds; an unset value defaults to Created, the zero member.
 */
namespace DalraDex.Mcp.WorkingAgent.Pipeline;

public enum FsChangeKind
{
    Created,
    Changed,
    Deleted,
    Renamed,
}
