using DalraDex.Wire;

namespace DalraDex.Mcp.Endpoints;

/// <summary>
/// Bounded waits for the chat stream, applied together because they are all
/// deadlines on the same condition: a task that never reaches a terminal state.
/// </summary>
internal static class ChatStreamGuard
{
    /// <summary>
    /// How long the chat stream may sit with no activity before the guard stops it.
    /// </summary>
    internal static readonly TimeSpan DefaultTimeout = TimeSpan.FromMinutes(3);

    /// <summary>
    /// Deadlines are only checked on these polls, so each stop can fire up to one interval late.
    /// </summary>
    internal static readonly TimeSpan DefaultPollInterval = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Longest the guard will wait in its laxer "model is preparing" state. A
    /// first run that downloads a large chat model can spend a long time there
    /// with nothing to forward; this bounds it so a download that has stalled
    /// still ends the wait.
    /// <para>
    /// This is a ceiling, not the ideal budget: the server cannot tell a slow
    /// host from a wedged download, so a model slower than twenty minutes still
    /// times out.</para>
    /// </summary>
    internal static readonly TimeSpan DefaultWarmupCeiling = TimeSpan.FromMinutes(20);

    /// <summary>
    /// The ceiling for waiting on the shared backend while another request
    /// holds it.
    /// <para>
    /// This is a budget for queueing, not for doing the work. It is counted
    /// from when this request starts waiting, not from when the job was
    /// submitted.
    /// </para></summary>
    internal static readonly TimeSpan SlotWaitCeiling = TimeSpan.FromMinutes(10);

    /// <summary>
    /// How long a tool call may stay in flight before the guard stops the
    /// stream. While it is in flight the silence clock does not run.
    /// </summary>
    internal static TimeSpan DefaultToolBudget => ToolCallWire.HostBackstop;

    /// <summary>
    /// The longest the guard will wait on the <em>person</em>: the approval
    /// window plus <see cref="ApprovalGrace"/>, so an expiry of the window
    /// itself is seen before this ceiling is reached.
    /// </summary>
    internal static TimeSpan ApprovalCeiling =>
        ApprovalWire.ChatApprovalWindow + ApprovalGrace;

    /// <summary>
    /// Time given past the window for the responder's own expiry and the wire
    /// frames carrying the result back to the model. Bounds how early the guard
    /// may give up on a prompt it opened, so an answer that is well into being
    /// sent is delivered rather than discarded by the same guard a second later.
    /// </summary>
    internal static readonly TimeSpan ApprovalGrace = TimeSpan.FromSeconds(30);

    /// <summary>
    /// One step of the awaiting-person clock. A forwarded approval request opens
    /// it at <paramref name="nowMs"/>; anything else closes it. 0 is idle.
    /// </summary>
    internal static long NextAwaitingPersonSinceMs(bool forwardedIsApprovalRequest, long nowMs)
        => forwardedIsApprovalRequest ? nowMs : 0;

    /// <summary>
    /// Which stop fired. The caller cancels the guard when the stream finishes
    /// first, so a reported value always means a stop.
    /// </summary>
    internal enum Stop
    {
        /// <summary>No activity for the silence timeout.</summary>
        Silence,

        /// <summary>A tool call stayed in flight for the tool budget.</summary>
        ToolBudget,

        /// <summary>The backend stayed busy for the slot-wait ceiling.</summary>
        SlotBusy,
    }

    internal static Task RunAsync(
        Func<bool> isModelPreparing,
        Action<Stop> onTimeout,
        TimeSpan timeout,
        TimeSpan pollInterval,
        TimeSpan warmupCeiling,
        CancellationToken ct,
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        Func<long>? clockMs = null,
        Func<long>? lastActivityMs = null,
        Func<long>? awaitingPersonSinceMs = null,
        TimeSpan? awaitingPersonCeiling = null,
        Func<long>? toolInFlightSinceMs = null,
        TimeSpan? toolBudget = null,
        Func<long>? waitingForSlotSinceMs = null,
        TimeSpan? slotWaitCeiling = null)
    {
        var slotCeilingMs = (slotWaitCeiling ?? SlotWaitCeiling).TotalMilliseconds;
        var personCeilingMs = (awaitingPersonCeiling ?? ApprovalCeiling).TotalMilliseconds;
        var toolBudgetMs = (toolBudget ?? DefaultToolBudget).TotalMilliseconds;
        // TickCount64 is monotonic milliseconds, so wall-clock changes don't move the deadlines.
        // Both defaults can be replaced through the parameters.
        delay ??= Task.Delay;
        clockMs ??= () => Environment.TickCount64;

        // Arguments are resolved here, synchronously. The loop itself runs in the returned task,
        // and any exception other than cancellation thrown by a callback faults that task.
        return RunCoreAsync();

        async Task RunCoreAsync()
        {
            // The warmup ceiling is measured from here, the guard's start, not from when preparing
            // began.
            var startMs = clockMs();
            // The silence clock runs from whichever is later of its own restarts
            // and the last reported activity.
            long idleSinceMs = startMs;
            var wasPreparing = false;
            var wasWaitingForSlot = false;
            try
            {
                while (true)
                {
                    // Cancelling ct ends the delay with an OperationCanceledException, which
                    // leaves the loop without calling onTimeout. onTimeout runs at most once,
                    // because every stop returns right after it.
                    await delay(pollInterval, ct).ConfigureAwait(false);
                    var now = clockMs();
                    // Past the ceiling, preparing counts as false even if the model still reports
                    // it. The restart on the next poll then grants one more full timeout, e.g. 20
                    // + 3 minutes with the defaults.
                    var preparing = isModelPreparing() && now - startMs < warmupCeiling.TotalMilliseconds;
                    // The clock restarts while preparing and once more on the
                    // poll after preparing ends, so the full silence budget
                    // applies from there.
                    if (preparing || wasPreparing) idleSinceMs = now;
                    wasPreparing = preparing;
                    if (lastActivityMs is not null)
                    {
                        // Min clamps an activity stamp from the future to now. Max keeps the clock
                        // from moving back to an older stamp.
                        idleSinceMs = Math.Max(idleSinceMs,
                            Math.Min(lastActivityMs(), now));
                    }
                    // Nothing streams while the model waits on a person's
                    // answer, so an open prompt keeps the clock from running —
                    // up to the person ceiling.
                    if (awaitingPersonSinceMs?.Invoke() is { } since and > 0
                        && now - since < personCeilingMs)
                    {
                        idleSinceMs = now;
                    }
                    // A tool call in flight is work: it keeps the silence clock
                    // from running, but is stopped once it exceeds the tool budget.
                    if (toolInFlightSinceMs?.Invoke() is { } toolSince and > 0)
                    {
                        // Checked before the slot and silence stops, so this one is reported when
                        // several would fire on the same poll.
                        if (now - toolSince >= toolBudgetMs)
                        {
                            onTimeout(Stop.ToolBudget);
                            return;
                        }
                        idleSinceMs = now;
                    }
                    // A request waiting on the busy backend is waiting on other
                    // requests, not on anything silent. The ceiling counts from
                    // when this request started waiting.
                    var waitingSince = waitingForSlotSinceMs?.Invoke() ?? 0;
                    var waiting = waitingSince > 0;
                    if (waiting && now - waitingSince >= slotCeilingMs)
                    {
                        onTimeout(Stop.SlotBusy);
                        return;
                    }
                    // While waiting, and once more on the poll after the wait
                    // ends, the silence clock restarts.
                    if (waiting || wasWaitingForSlot) idleSinceMs = now;
                    wasWaitingForSlot = waiting;
                    // Checked last, so any restart made on this poll rules out a silence stop on
                    // it.
                    if (now - idleSinceMs >= timeout.TotalMilliseconds)
                    {
                        onTimeout(Stop.Silence);
                        return;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Stream finished (or the client dropped) — the caller cancels
                // this on the way out.
            }
        }
    }
}
