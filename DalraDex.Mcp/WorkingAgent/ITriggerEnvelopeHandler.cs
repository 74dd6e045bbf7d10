/*
 * Handles one trigger envelope asynchronously; the method takes no cancellation token.
 */
namespace DalraDex.Mcp.WorkingAgent;

public interface ITriggerEnvelopeHandler
{
    Task HandleTriggerAsync(TriggerEnvelope envelope);
}
