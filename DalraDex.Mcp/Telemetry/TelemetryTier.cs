namespace DalraDex.Mcp.Telemetry;

/// <summary>
/// Three telemetry tiers; an unset tier defaults to Core, the zero member.
/// </summary>
public enum TelemetryTier
{
    Core,
    Usage,
    Diagnostics,
}
