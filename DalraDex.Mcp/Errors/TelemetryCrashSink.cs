using DalraDex.Mcp.Telemetry;
using DalraDex.Rag.Services;

namespace DalraDex.Mcp.Errors;

/// <summary>Sends a host subsystem's crash through the host telemetry, scrubbed there, as a core exception.</summary>
public sealed class TelemetryCrashSink(HostTelemetry telemetry) : IRemoteCrashSink
{
    /// <summary>
    /// Severity is always "Error" and no exception object is sent. The session id comes from the
    /// context's "sessionId" entry, or is null when the event has none.
    /// </summary>
    public void Emit(RemoteCrashEvent evt) =>
        telemetry.TrackRemoteException(evt.Subsystem, evt.Kind, "Error", evt.Message, null, evt.Context,
            evt.Context.GetValueOrDefault("sessionId"));
}

/// <summary>
/// The RAG side's telemetry signals, onto the crash sink. Only a failed model download is a failure to
/// report; a zero-hit retrieval and a retrieval's latency are not crashes and go nowhere from here.
/// </summary>
public sealed class RemoteCrashRagTelemetryAdapter(IRemoteCrashSink? sink) : IRagTelemetrySink
{
    public void OnRagZeroHit(int scopeDepth, int queryLength)
    {
    }

    public void OnRagRetrievalMs(double elapsedMs, int hitCount)
    {
    }

    public void OnModelDownloadEnded(ModelDownloadEnding ending)
    {
        // An ending with no failure class, including an empty one, is not a failure and sends
        // nothing.
        if (sink is null || string.IsNullOrEmpty(ending.FailureClass))
            return;
        sink.Emit(new RemoteCrashEvent("rag", "model-download", $"model download {ending.Outcome}: {ending.FailureClass}",
            new Dictionary<string, string>
            {
                ["outcome"] = ending.Outcome,
                ["failureClass"] = ending.FailureClass,
                ["resumed"] = ending.Resumed ? "true" : "false",
            }));
    }
}
