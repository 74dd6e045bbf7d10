namespace DalraDex.Mcp.WorkingAgent;

using System;
using System.Threading;
using DalraDex.Mcp.Endpoints;
using MelnoTro.Host.Protocol;

/// <summary>
/// Bounds one run of the working agent.
///
/// The run has an overall ceiling and an idle countdown. The idle countdown resets each time
/// the model makes progress, so a long but working run is untouched; only a run that has
/// stopped producing anything is cut.
/// </summary>
internal sealed class RunDeadline : IDisposable
{
    private readonly CancellationTokenSource _expired;
    private readonly TimeSpan _idle;
    private readonly TimeSpan _ceiling;
    private readonly TimeSpan _toolBudget;
    private readonly TimeSpan _slotWaitCeiling;
    private readonly CancellationTokenSource _guardStop = new();
    private readonly long _startMs = Environment.TickCount64;
    /// <summary>
    /// TickCount64 is a monotonic millisecond count unaffected by wall-clock changes. Idle time
    /// counts from construction until the first activity.
    /// </summary>
    private long _lastActivityMs = Environment.TickCount64;
    private volatile bool _idleTimedOut;
    private volatile bool _toolBudgetSpent;
    private volatile bool _slotBusy;

    // A read or search of a large folder runs for many seconds with no stream event at all.
    // Tracking the tools in flight lets the guard tell a running tool from a stall.
    private readonly ToolsInFlight _tools = new();

    public RunDeadline(
        TimeSpan idle,
        TimeSpan ceiling,
        TimeSpan pollInterval,
        Func<bool>? isStarting = null,
        TimeSpan? toolBudget = null,
        Func<long>? waitingForSlotSinceMs = null,
        TimeSpan? slotWaitCeiling = null,
        // Other activity of the same run, folded into the idle clock.
        Func<long>? externalActivityMs = null)
    {
        _slotWaitCeiling = slotWaitCeiling ?? ChatStreamGuard.SlotWaitCeiling;
        _idle = idle;
        _ceiling = ceiling;
        _toolBudget = toolBudget ?? ChatStreamGuard.DefaultToolBudget;
        // The ceiling is enforced by this timer on its own. If the guard never calls OnIdle, Token
        // still fires at the ceiling, and Reason reports the ceiling because no flag was set.
        _expired = new CancellationTokenSource(ceiling);

        ChatStreamGuard.RunAsync(
            // A run that warms its model first reports here when that work has finished;
            // only such a run gets a pre-first-token ceiling.
            isStarting ?? (() => false),
            onTimeout: OnIdle,
            timeout: idle,
            pollInterval: pollInterval,
            warmupCeiling: isStarting is null ? TimeSpan.Zero : ceiling,
            ct: _guardStop.Token,
            lastActivityMs: externalActivityMs is null
                ? () => Volatile.Read(ref _lastActivityMs)
                : () => Math.Max(Volatile.Read(ref _lastActivityMs), externalActivityMs()),
            toolInFlightSinceMs: _tools.OldestSinceMs,
            toolBudget: _toolBudget,
            waitingForSlotSinceMs: waitingForSlotSinceMs,
            slotWaitCeiling: _slotWaitCeiling);
    }

    /// <summary>Cancelled when the deadline ends the run.</summary>
    public CancellationToken Token => _expired.Token;

    /// <summary>True when the deadline ended the run.</summary>
    public bool Expired => _expired.IsCancellationRequested;

    /// <summary>
    /// For progress that the event stream does not signal.
    ///
    /// A step that spends a long time assembling its context before the first token gets
    /// from the model would otherwise count as silence.
    /// </summary>
    public void MarkActivity() => Volatile.Write(ref _lastActivityMs, Environment.TickCount64);

    /// <summary>A tool call is kept tracked while it runs, so the guard can see it is in flight.</summary>
    public void Observe(ServerEvent evt)
    {
        var now = Environment.TickCount64;
        // Every event counts as activity, not only tool start and end.
        Volatile.Write(ref _lastActivityMs, now);

        switch (evt)
        {
            case ToolStartEvent start:
                _tools.Started(start.CallId, start.Tool, now);
                break;
            case ToolEndEvent end:
                _tools.Ended(end.CallId, end.Tool);
                break;
        }
    }

    /// <summary>Releases the countdown without reporting a cause — the run finished on its own.</summary>
    public void Stop() => _guardStop.Cancel();

    /// <summary>
    /// Why the deadline ended the run, for the message saved against the record.
    ///
    /// Causes are worded differently because the remedies differ: a run that took too
    /// long may simply have been a large task, whereas a run that went silent is usually
    /// a model that stopped making progress.
    /// </summary>
    public string Reason =>
        _toolBudgetSpent ? RunOutcomeMessages.ToolBudgetTimeout(_toolBudget)
            : _slotBusy ? RunOutcomeMessages.LocalModelBusy(_slotWaitCeiling)
            : _idleTimedOut ? RunOutcomeMessages.IdleTimeout(_idle)
            : RunOutcomeMessages.CeilingTimeout(_ceiling);

    private void OnIdle(ChatStreamGuard.Stop stop)
    {
        // The run already completed and released the countdown.
        if (_guardStop.IsCancellationRequested) return;

        // A guard stop that arrives after the ceiling has passed is reported as the ceiling.
        // Example: with a 10-minute ceiling, a stop at 12 minutes leaves all three flags false.
        _idleTimedOut = Environment.TickCount64 - _startMs < _ceiling.TotalMilliseconds;
        // Reason checks these in order: tool budget, slot busy, idle, ceiling. The two specific
        // causes are set only when the stop falls within the ceiling.
        _toolBudgetSpent = _idleTimedOut && stop == ChatStreamGuard.Stop.ToolBudget;
        _slotBusy = _idleTimedOut && stop == ChatStreamGuard.Stop.SlotBusy;
        // The run may already have been disposed by the time the guard reports.
        try { _expired.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    public void Dispose()
    {
        // Cancelled before disposing, so the guard loop ends and a late OnIdle returns early at
        // its first check.
        _guardStop.Cancel();
        _guardStop.Dispose();
        _expired.Dispose();
    }
}
