namespace DalraDex.Mcp.Telemetry;

/// <summary>
/// A snapshot of the telemetry pipeline's state, as the telemetry UI displays it.
/// </summary>
public sealed record TelemetryPipeDiagnostics(
    string Mode,
    bool UsageEnabled,
    bool DiagnosticsEnabled,
    long EventsTracked,
    long ExceptionsTracked,
    long MetricsTracked,
    DateTimeOffset? LastEmit,
    DateTimeOffset? LastFlush,
    string? LastFlushError,
    bool PreviewActive,
    int PreviewRemaining,
    string PreviewPath);
