namespace Filer.Launcher.Services;

/// <summary>
/// The collection tier of a launcher telemetry signal.
/// </summary>
public enum LauncherTelemetryTier
{
    /// <summary>Always collected — support-critical failure state.</summary>
    Core,

    /// <summary>Event-shaped usage signals.</summary>
    Usage,

    /// <summary>Diagnostic detail.</summary>
    Diagnostics,
}
