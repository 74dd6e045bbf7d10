using DalraDex.Mcp.WorkingAgent.Pipeline;

namespace DalraDex.Mcp.WorkingAgent;

/// <summary>
/// Describes a detected file change.
/// </summary>
public sealed record FileChangeInfo(string Path, string ChangeType, PipelineEventOrigin? Origin = null)
{
    /// <summary>
    /// The origin of the change, or the unknown origin when the event carries none.
    /// </summary>
    public PipelineEventOrigin OriginOrUnknown => Origin ?? PipelineEventOrigin.Unknown;
}
