/*
 * Runs a thread pool stall monitor for the host's lifetime and sends each ended stall to host
 * telemetry as a single event. StartAsync builds the monitor with a fixed five-second threshold
 * and Report as its stall-ended callback, and StopAsync disposes it. Props turns the stall's
 * duration and peak pool figures into invariant-culture strings.
 */
using System.Globalization;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using DesktopHost.Diagnostics;
using DalraDex.Mcp.Telemetry;

namespace DalraDex.Host.Diagnostics;

/// <summary>
/// Host lifecycle wrapper for <see cref="ThreadPoolStallMonitor"/>: starts the watchdog on host startup and stops/disposes it on
/// host shutdown. On a resolved freeze it emits one <c>appTelemetry</c> event recording the duration and the ThreadPool queue peak.
/// </summary>
internal sealed class ThreadPoolStallWatch : IHostedService, IDisposable
{
    internal static readonly TimeSpan Threshold = TimeSpan.FromSeconds(5);

    private HostTelemetry _telemetry;
    private ILoggerFactory _loggers;
    private ThreadPoolStallMonitor? _monitor;

    public ThreadPoolStallWatch(HostTelemetry telemetry, ILoggerFactory loggers)
    {
        _telemetry = telemetry;
        _loggers = loggers;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Report is passed as the StallEnded callback, so telemetry is sent when the monitor
        // invokes it, not from this class's own lifecycle methods.
        var options = new ThreadPoolStallMonitorOptions { Threshold = Threshold, StallEnded = Report };
        _monitor = new ThreadPoolStallMonitor(options, _loggers.CreateLogger<ThreadPoolStallMonitor>());
        _monitor.Start();
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        Dispose();
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        // Clearing the field after disposal makes a second call, such as container disposal after
        // StopAsync, do nothing.
        _monitor?.Dispose();
        _monitor = null;
    }

    internal void Report(ThreadPoolStall stall)
    {
        _telemetry.TrackEvent(TelemetryOrigin.Host, "host_pool_stall", Props(stall));
    }

    internal static Dictionary<string, string> Props(ThreadPoolStall stall) => new()
    {
        ["duration_ms"] = ((long)stall.Duration.TotalMilliseconds).ToString(CultureInfo.InvariantCulture),
        ["peak_queue"] = stall.Peak.PendingWorkItems.ToString(CultureInfo.InvariantCulture),
        ["threads"] = stall.Peak.ThreadCount.ToString(CultureInfo.InvariantCulture),
        ["min_threads"] = stall.Peak.MinWorkerThreads.ToString(CultureInfo.InvariantCulture),
        ["cores"] = stall.Peak.ProcessorCount.ToString(CultureInfo.InvariantCulture),
    };
}
