/*
 * Exposes the current UTC time as a DateTimeOffset behind an interface.
 */
namespace DalraDex.Mcp.WorkingAgent.Pipeline;

public interface IPipelineClock
{
    DateTimeOffset UtcNow { get; }
}
