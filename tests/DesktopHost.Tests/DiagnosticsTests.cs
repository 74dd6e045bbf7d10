/*
 * Drives the thread-pool stall monitor with its probe queued by hand instead of run, so the test
 * decides when the probe completes. The monitor reports a start once the probe has waited past the
 * threshold and an end once it finally runs.
 */
using System.Collections.Concurrent;
using DesktopHost.Diagnostics;

namespace DesktopHost.Tests;

public sealed class DiagnosticsTests
{
    [Fact]
    public async Task A_probe_held_past_the_threshold_is_reported_as_a_stall_and_its_end()
    {
        var held = new BlockingCollection<Action>();
        var started = new TaskCompletionSource<ThreadPoolStallStarted>(TaskCreationOptions.RunContinuationsAsynchronously);
        var ended = new TaskCompletionSource<ThreadPoolStall>(TaskCreationOptions.RunContinuationsAsynchronously);
        var options = new ThreadPoolStallMonitorOptions
        {
            Threshold = TimeSpan.FromMilliseconds(100),
            Interval = TimeSpan.FromMilliseconds(20),
            StallStarted = e => started.TrySetResult(e),
            StallEnded = e => ended.TrySetResult(e),
        };
        // held.Add stands in for queuing the probe: it sits in the collection until the test takes
        // it out and runs it.
        using var monitor = new ThreadPoolStallMonitor(options, null, held.Add, () => default);
        monitor.Start();

        var report = await started.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // The reported wait is at least the threshold, and no end is reported while the probe is
        // still held.
        Assert.True(report.Waited >= options.Threshold);
        Assert.False(ended.Task.IsCompleted);

        // Another 150 ms on top of the 100 ms threshold is why the ended stall is expected to last
        // at least 250 ms.
        await Task.Delay(150);
        held.Take()();
        var stall = await ended.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.True(stall.Duration >= TimeSpan.FromMilliseconds(250));
    }
}
