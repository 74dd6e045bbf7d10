namespace DalraDex.Mcp.Errors;

/// <summary>A crash or error a subsystem of the host reports for remote diagnostics.</summary>
public sealed record RemoteCrashEvent(
    string Subsystem,
    string Kind,
    string Message,
    IReadOnlyDictionary<string, string> Context);
