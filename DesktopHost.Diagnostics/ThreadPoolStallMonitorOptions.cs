namespace DesktopHost.Diagnostics;

/// <summary>
/// Configuration for <see cref="ThreadPoolStallMonitor"/>.
/// </summary>
public sealed class ThreadPoolStallMonitorOptions
{
    /// <summary>How long the pool may go without starting work before it is reported.</summary>
    /// <remarks>One second. On a healthy machine the probe runs in a few milliseconds, so
    /// bursts and contention do not cross this; a wedged dispatcher pump — everything on
    /// the pool erroring, blocking, or queueing — stops runs for far longer.</remarks>
    public TimeSpan Threshold { get; set; } = TimeSpan.FromSeconds(1);

    /// <summary>How often the pool is probed.</summary>
    public TimeSpan Interval { get; set; } = TimeSpan.FromSeconds(1);

    /// <summary>Invoked once when probing first fails to return. Optional.</summary>
    public Action<ThreadPoolStallStarted>? StallStarted { get; set; }

    /// <summary>Invoked once when the pool starts work again. Optional.</summary>
    public Action<ThreadPoolStall>? StallEnded { get; set; }
}
