/*
 * Internal, disposable telemetry sink for events, metrics and remote exceptions, each carrying
 * string properties. FlushAsync is cancellable and returns a bool.
 */
namespace DalraDex.Mcp.Telemetry;

internal interface ITelemetryWriter : IDisposable
{
    void Event(string name, IReadOnlyDictionary<string, string> properties);

    void Metric(string name, double value, IReadOnlyDictionary<string, string> properties);

    void RemoteException(string typeName, string message, string stack, IReadOnlyDictionary<string, string> properties);

    Task<bool> FlushAsync(CancellationToken cancellationToken);
}
