namespace DalraDex.Mcp.WorkingAgent.Pipeline;

/// <summary>
/// <see cref="IPipelineClock"/> backed by the system's current UTC time.
/// </summary>
public sealed class SystemPipelineClock : IPipelineClock
{
    /// <summary>
    /// Each read takes the current time, so two reads in one step may differ.
    /// </summary>
    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
}
