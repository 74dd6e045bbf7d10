/*
 * Four event origins; Unknown is zero, so an unset origin reads as Unknown.
 */
namespace DalraDex.Mcp.WorkingAgent.Pipeline;

public enum PipelineEventOriginKind
{
    Unknown,
    User,
    Cascade,
    Inbound,
}
