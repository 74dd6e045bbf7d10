/*
 * Four telemetry origins; Shell is zero, so an unset origin reads as Shell.
 */
namespace DalraDex.Mcp.Telemetry;

public enum TelemetryOrigin
{
    Shell,
    Renderer,
    Launcher,
    Host,
}
