namespace DalraDex.Agent.Options;

/// <summary>
/// Configuration options for file system monitoring.
/// </summary>
public sealed class FilerMonitorOptions
{
    /// <summary>
    /// Configuration section name in appsettings.json.
    /// </summary>
    public const string SectionName = "FilerMonitor";

    /// <summary>
    /// Whether file monitoring is enabled globally.
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Maximum number of active monitors.
    /// </summary>
    public int MaxConcurrentMonitors { get; set; } = 5;

    /// <summary>
    /// Maximum number of file events stored for each monitor.
    /// </summary>
    public int MaxEventsPerMonitor { get; set; } = 1000;
}
