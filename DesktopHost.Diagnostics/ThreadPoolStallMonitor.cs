using System.Diagnostics;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace DesktopHost.Diagnostics;

/// <summary>
/// Reports when the thread pool stops starting work for a noticeable time.
/// </summary>
/// <remarks>
/// A wedged pool stops everything awaiting it, so the UI freezes with no error and no
/// exception. A freeze watchdog notices that; this reports what
/// was happening to the pool while it happened, which is what establishes cause.
///
/// The probe is queued ordinarily. On a healthy machine it runs within a few
/// milliseconds, so nothing is reported until the pool has genuinely stopped.
///
/// <see cref="ThreadPoolSnapshot.PendingWorkItems"/> and
/// <see cref="ThreadPoolSnapshot.ThreadCount"/> are process-wide; this monitor is
/// usually placed alongside the UI rather than inside it.
/// </remarks>
public sealed partial class ThreadPoolStallMonitor : IDisposable
{
    /// <summary>
    /// Caps each single wait, so a stop is noticed within about 100 ms. It is also the sampling
    /// rate while a stall is followed.
    /// </summary>
    private static readonly TimeSpan Step = TimeSpan.FromMilliseconds(100);
    private readonly ThreadPoolStallMonitorOptions _options;
    private readonly ILogger _logger;
    private readonly Action<Action> _queue;
    private readonly Func<ThreadPoolSnapshot> _snapshot;

    /// <summary>
    /// Set when the monitor is disposed, which ends the observing thread.
    /// </summary>
    private readonly ManualResetEventSlim _stop = new();
    /// <summary>
    /// Guards _thread and _disposed together, so Start cannot begin a thread after Dispose has read
    /// _thread.
    /// </summary>
    private readonly Lock _gate = new();
    private Thread? _thread;
    private bool _disposed;

    /// <summary>
    /// Creates the monitor. Nothing is observed until <see cref="Start"/> is called.
    /// </summary>
    /// <param name="options">How long a stall must last before it is reported, and the
    /// callbacks. Stalls never throw; observation must not disturb what it observes.</param>
    /// <param name="logger">Where reports go. No-op by default.</param>
    public ThreadPoolStallMonitor(
        ThreadPoolStallMonitorOptions options,
        ILogger<ThreadPoolStallMonitor>? logger = null)
        : this(
            options,
            logger,
            static work => ThreadPool.UnsafeQueueUserWorkItem(static state => ((Action)state!)(), work),
            ThreadPoolSnapshot.Take)
    {
    }

    /// <summary>
    /// Testable seam: the queue and the counter readings are swapped rather than measured
    /// against the real pool, which would either never stall or require one.
    /// </summary>
    internal ThreadPoolStallMonitor(
        ThreadPoolStallMonitorOptions options,
        ILogger? logger,
        Action<Action> queue,
        Func<ThreadPoolSnapshot> snapshot)
    {
        ArgumentNullException.ThrowIfNull(options);
        // Zero is rejected as well as negatives. A zero threshold would report every probe that
        // had not already run.
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(options.Threshold, TimeSpan.Zero, nameof(options.Threshold));
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(options.Interval, TimeSpan.Zero, nameof(options.Interval));
        _options = options;
        _logger = logger ?? NullLogger.Instance;
        _queue = queue;
        _snapshot = snapshot;
    }

    /// <summary>Starts observing. Calling it again does nothing.</summary>
    public void Start()
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_thread != null)
            {
                return;
            }

            // Background, so the process can exit even if Dispose is never called.
            _thread = new Thread(Run) { IsBackground = true, Name = "thread-pool-stall-monitor" };
            _thread.Start();
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        Thread? thread;
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            // Captured under the lock but joined outside it, so a slow join does not block Start
            // or a second Dispose.
            thread = _thread;
        }

        // Wakes the pause in Run and every bounded wait in WaitForProbe.
        _stop.Set();

        // If the thread does not end in time, the event is left undisposed: disposing it
        // under the thread would throw there.
        if (thread is null || thread.Join(TimeSpan.FromSeconds(2)))
        {
            // Only reached when no thread was started or it has ended, so nothing can still be
            // waiting on the event.
            _stop.Dispose();
        }
    }

    private void Run()
    {
        // Waiting — for Threshold, or for the pool to release a stalled probe — happens on
        // this thread rather than by queueing a second item from inside the pool.
        while (!_stop.IsSet)
        {
            // A fresh probe each round, so a late start of an earlier probe is never mistaken for
            // this one.
            var probe = new Probe();
            var queuedAt = Stopwatch.GetTimestamp();

            try
            {
                // Only these two failures stop monitoring with a log entry; any other exception
                // leaves this thread.
                _queue(probe.Run);
            }
            catch (Exception exception) when (exception is NotSupportedException or OutOfMemoryException)
            {
                LogQueueFailed(_logger, exception);
                break;
            }

            if (!WaitForProbe(probe, _options.Threshold))
            {
                // WaitForProbe also returns false on stop, which must not be reported as a stall.
                if (_stop.IsSet)
                {
                    break;
                }

                if (!FollowStall(probe, queuedAt))
                {
                    break;
                }
            }

            // Only one probe is ever outstanding. With the defaults a healthy pool is probed about
            // once a second.
            _stop.Wait(_options.Interval);
        }
    }

    /// <summary>
    /// Reports a stall that has started, then follows it to its end. Returns false when
    /// the monitor is stopping, so the caller can end rather than start another check.
    /// </summary>
    private bool FollowStall(Probe probe, long queuedAt)
    {
        // Take the reading, then log it. Logging a warning allocates, and a stall is exactly
        // when other threads are competing for the pool — measuring the facts after the work
        // gone through the queue (which would reset the pending count to zero) or after a
        // second stall had begun would report the wrong ones.
        var pool = _snapshot();
        // Time since queueing, so at least Threshold; with the default that is about 1000 ms plus
        // up to one step.
        var reported = Stopwatch.GetElapsedTime(queuedAt);
        LogStallStarted(_logger, reported.TotalMilliseconds, pool.PendingWorkItems, pool.ThreadCount, pool.MinWorkerThreads);
        Notify(_options.StallStarted, new ThreadPoolStallStarted(reported, pool));

        // Continue until the probe runs. Only its start matters — whatever else was queued
        // continues after it, and waiting for that would report the backlog rather than the stall
        // and could register a second stall of the same pause.
        var atPeak = pool;
        // With the default threshold, a 3 s stall leaves about 2 s here, which is about 20
        // readings folded into atPeak.
        while (!WaitForProbe(probe, Step))
        {
            if (_stop.IsSet)
            {
                return false;
            }

            atPeak = atPeak.Max(_snapshot());
        }

        // Measured from when the probe was queued rather than from when the stall was
        // reported, so the total includes the period before it was detected.
        var duration = Stopwatch.GetElapsedTime(queuedAt, probe.StartedAt);
        LogStallEnded(_logger, duration.TotalMilliseconds, atPeak.PendingWorkItems, atPeak.ThreadCount);
        Notify(_options.StallEnded, new ThreadPoolStall(duration, atPeak));
        return true;
    }

    /// <summary>
    /// Waits up to <paramref name="timeout"/> for the probe to start, in steps of at most
    /// <see cref="Step"/> so that stopping is noticed. Returns false when the probe has not
    /// started or the monitor is stopping.
    /// </summary>
    private bool WaitForProbe(Probe probe, TimeSpan timeout)
    {
        // Converted to Stopwatch ticks. One second at a frequency of 10,000,000 adds 10,000,000
        // ticks.
        var deadline = Stopwatch.GetTimestamp() + (long)(timeout.TotalSeconds * Stopwatch.Frequency);
        do
        {
            // Deadline minus now; this is negative once the deadline has passed.
            var remaining = Stopwatch.GetElapsedTime(Stopwatch.GetTimestamp(), deadline);
            if (remaining <= TimeSpan.Zero)
            {
                // One last check, so a probe that started right at the deadline still counts as
                // started.
                return probe.Started.IsSet;
            }

            if (probe.Started.Wait(remaining < Step ? remaining : Step))
            {
                return true;
            }
        }
        while (!_stop.IsSet);

        return false;
    }

    private void Notify<T>(Action<T>? callback, T value)
    {
        if (callback is null)
        {
            return;
        }

        try
        {
            // Runs on the monitor thread; a slow callback delays the next check. Exceptions are
            // logged and swallowed so observation continues.
            callback(value);
        }
        catch (Exception exception)
        {
            LogCallbackFailed(_logger, exception);
        }
    }

    [LoggerMessage(
        EventId = 1741455890,
        EventName = nameof(LogStallStarted),
        Level = LogLevel.Warning,
        Message = "The thread pool has not started a work item for {WaitedMs:F0} ms: {Pending} queued, {Threads} threads (minimum {MinThreads})")]
    private static partial void LogStallStarted(ILogger logger, double waitedMs, long pending, int threads, int minThreads);

    [LoggerMessage(
        EventId = 293765045,
        EventName = nameof(LogStallEnded),
        Level = LogLevel.Warning,
        Message = "The thread pool started work again after {DurationMs:F0} ms; at worst {Pending} queued, {Threads} threads")]
    private static partial void LogStallEnded(ILogger logger, double durationMs, long pending, int threads);

    [LoggerMessage(
        EventId = 1385211645,
        EventName = nameof(LogCallbackFailed),
        Level = LogLevel.Error,
        Message = "A thread-pool stall callback failed")]
    private static partial void LogCallbackFailed(ILogger logger, Exception exception);

    [LoggerMessage(
        EventId = 1442597903,
        EventName = nameof(LogQueueFailed),
        Level = LogLevel.Error,
        Message = "The thread-pool stall monitor could not queue its probe and has stopped")]
    private static partial void LogQueueFailed(ILogger logger, Exception exception);

    /// <summary>
    /// What the pool recorded when it took the work item.
    /// </summary>
    private sealed class Probe
    {
        public ManualResetEventSlim Started { get; } = new();
        public long StartedAt { get; private set; }

        public void Run()
        {
            // Recorded before Set, so a waiter that sees the event also sees the time.
            StartedAt = Stopwatch.GetTimestamp();
            Started.Set();
        }
    }
}
