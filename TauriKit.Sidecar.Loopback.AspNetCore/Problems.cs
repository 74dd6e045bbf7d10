namespace TauriKit.Sidecar.Loopback;

/// <summary>Problem body (RFC 9457) for a request that failed inside the sidecar; the fault's detail stays in its log.</summary>
public sealed record FaultProblem(string Type, string Title, int Status, string? TraceId = null);

/// <summary>Problem body (RFC 9457) for a bare status code such as 404 or 405.</summary>
public sealed record StatusProblem(string Type, string Title, int Status);
