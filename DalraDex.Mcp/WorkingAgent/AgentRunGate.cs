using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace DalraDex.Mcp.WorkingAgent;

/// <summary>
/// Single-flight gate in front of <see cref="WorkingAgentEngine"/>
/// runs: re-entrancy through the public concrete type is
/// tolerated by the DI singleton promise but not
/// desirable — a file change arriving while the agent is already
/// running used to start a second concurrent run that raced the
/// first. A per-agent gate queues the trigger behind the running one
/// instead; triggers are idempotent (each one reads current screen
/// state), so a queued trigger can safely be dropped if its agent was
/// removed while it waited.
///
/// Triggers that arrive while an agent RUNS are no longer
/// dropped. <see cref="TryFoldIntoFollowUp"/> merges their file
/// changes into a per-agent pending set (latest change per path
/// winning, no screen multiplication); when the current run exits,
/// <see cref="Exit"/> dispatches one follow-up run over the merged set
/// through the injected dispatcher. A long batch run therefore covers
/// every screen that changed while it ran, while the change-log
/// unread counter — the coverage truth — clears only once a follow-up
/// run reads the changes.
/// </summary>
internal sealed partial class AgentRunGate
{
    /// <summary>
    /// Outcome of <see cref="EnterAsync"/>. Named so a third outcome
    /// can never silently collide with an existing meaning: this is
    /// the <see cref="EnterAsync"/> timeout, NOT
    /// <see cref="WorkingAgentEngine.RunAsync"/>'s pre-acquire
    /// TimeoutException (which means "queued past the run ceiling",
    /// seen by the caller without the trigger ever entering).
    /// </summary>
    public enum GateEntry
    {
        /// <summary>The trigger holds the per-agent gate — run the engine.</summary>
        Entered,

        /// <summary>
        /// The wait exceeded the caller's deadline — the queued
        /// trigger was cancelled without entering the gate and must be
        /// dropped (same log as engine-internal cancellation). See the
        /// trade-off note on <see cref="EnterAsync"/>.
        /// </summary>
        TimedOut,

        /// <summary>
        /// The agent was <see cref="Forget"/>-ten while the trigger
        /// waited — it declined to enter and the caller should drop it.
        /// </summary>
        Removed,
    }

    /// <summary>
    /// One semaphore per agent. Entries are never removed, even by Forget.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _locks = new();

    // Dispatches the pending follow-up for an agent once it is free.
    private readonly Func<string, List<FileChangeInfo>, Task> dispatchFollowUp;
    private readonly ILogger logger;

    // Bumped by Forget; recorded by a trigger before its wait. A gate
    // entrant compares the value it recorded before waiting with the
    // value after acquiring: an increase means the agent was removed
    // during the wait (Forget may arrive AFTER waiters acquire, since
    // in-flight RunAsync callers still hold pointers), so it declines
    // to run.
    private readonly ConcurrentDictionary<string, int> _removals = new();

    // Per-agent follow-up accumulation for file changes that arrived
    // while a run was in flight, keyed by file path. _pendingGate
    // guards both _pending and each PendingFollowUp's Changes; it is
    // always the innermost lock (never held while DispatchFollowUp
    // runs or _locks is touched).
    private readonly System.Collections.Generic.Dictionary<string, PendingFollowUp> _pending = new(StringComparer.Ordinal);
    private readonly object _pendingGate = new();

    public AgentRunGate(Func<string, List<FileChangeInfo>, Task> dispatchFollowUp, ILogger logger)
    {
        this.dispatchFollowUp = dispatchFollowUp;
        this.logger = logger;
    }

    /// <summary>
    /// Under a race GetOrAdd may build a spare semaphore, but only the stored one is ever returned.
    /// </summary>
    private SemaphoreSlim LockFor(string agentId) =>
        _locks.GetOrAdd(agentId, static _ => new SemaphoreSlim(1, 1));

    /// <summary>
    /// True while <paramref name="agentId"/>'s run is in flight. Raced
    /// lock-free by the watcher's context hook; defaults
    /// to false for an agent that never ran. The snapshot is
    /// advisory: a context read between this check and the trigger
    /// reconciling with the gate is re-read by the queued run, which
    /// is the idempotent design.
    /// </summary>
    public bool IsRunning(string agentId) =>
        LockFor(agentId).CurrentCount == 0;

    /// <summary>
    /// Acquires the per-agent gate, waiting its turn if a run is in
    /// flight. Returns whether the trigger holds the gate, never
    /// bypasses it. <see cref="GateEntry.TimedOut"/> means the wait
    /// exceeded the caller's deadline and the queued trigger was
    /// cancelled without entering — the caller must drop it, never
    /// run: TimedOut is expected under normal backpressure, so map it
    /// to the "queued trigger was dropped" log (NOT an error).
    /// Removal is re-checked after the wait: if the agent was
    /// <see cref="Forget"/>-ten while the trigger queued it gets the
    /// gate released and <see cref="GateEntry.Removed"/>
    /// (Forget can arrive after waiters acquire — RunAsync callers
    /// still hold pointers).
    ///
    /// Trade-off: a timeout here means the trigger was
    /// DROPPED, so its file changes are never folded into the
    /// pending follow-up — that loss is acceptable because a timeout
    /// implies an entrant holds the gate, and that entrant's own run
    /// covers the changes. Changes that land later are covered by
    /// their own trigger's run.
    /// </summary>
    public async Task<GateEntry> EnterAsync(string agentId, TimeSpan ceiling)
    {
        // Read before waiting so a Forget that lands during the wait shows as a changed count
        // after acquiring.
        var removalsAtEntry = _removals.GetValueOrDefault(agentId);
        var semaphore = LockFor(agentId);

        // Fast path: uncontended — no milestone log, matching the
        // pre-gate behaviour of every single-trigger test.
        if (!await semaphore.WaitAsync(TimeSpan.Zero))
        {
            LogAgentQueued(logger, agentId);
            // On timeout the semaphore was not acquired. The caller must not call Exit, or the
            // count would exceed one.
            if (!await semaphore.WaitAsync(ceiling))
            {
                return GateEntry.TimedOut;
            }
        }

        if (_removals.GetValueOrDefault(agentId) != removalsAtEntry)
        {
            // Released before returning so the next queued trigger can acquire and make the same
            // check.
            semaphore.Release();
            LogQueuedTriggerDropped(logger, agentId);
            return GateEntry.Removed;
        }

        return GateEntry.Entered;
    }

    /// <summary>
    /// Releases the gate and dispatches the follow-up when changes
    /// arrived during the run. Always call in a finally — an
    /// unreleased gate deadlocks every later trigger (bounded by the
    /// queued triggers' own deadlines, but a hang either way).
    ///
    /// Release-then-dispatch ordering: the pending set is taken only
    /// AFTER the gate is clear, so nothing that arrives during the
    /// follow-up's lifetime silently waits behind it. A change folded
    /// after the pending set was taken either grabbed the gate during
    /// the release window (its own run) or is dispatched by the
    /// exit-race check in <see cref="TryFoldIntoFollowUp"/>; anything
    /// still un-taken when a dispatched follow-up runs is folded in.
    /// </summary>
    public void Exit(string agentId)
    {
        // The release must come before the dispatch. The follow-up run enters this same gate, so
        // dispatching while it is still held would queue the follow-up behind the run that spawned
        // it.
        LockFor(agentId).Release();
        DispatchFollowUp(agentId);
    }

    /// <summary>
    /// Folds a trigger's file changes into the agent's pending
    /// follow-up set when a run is in flight. Returns
    /// false when no run is in flight — the caller dispatches its own
    /// run over <paramref name="changes"/> as usual.
    ///
    /// Returns true when the in-flight run will cover the changes: the
    /// pending follow-up absorbs (replaces) each path's latest change
    /// — changes are idempotent signals, so the newest one per path is
    /// enough — and the agent's completion path
    /// (<see cref="Exit"/>) dispatches a follow-up run over the merged
    /// set. Changes are also always recorded in the agent's change log
    /// by the caller, so the unread counter and the context file stay
    /// the coverage truth; without the greeting vars the follow-up
    /// still reads the plan, the screens, and the change-log.
    /// </summary>
    public bool TryFoldIntoFollowUp(string agentId, IReadOnlyList<FileChangeInfo> changes)
    {
        // Uses the lock-free snapshot; a false answer leaves the caller to run its own trigger.
        if (!IsRunning(agentId))
        {
            return false;
        }

        int merged;
        int batches;
        lock (_pendingGate)
        {
            if (!_pending.TryGetValue(agentId, out var pending))
            {
                pending = new PendingFollowUp();
                _pending[agentId] = pending;
            }

            // Merge and count happen under the same lock as DispatchFollowUp's detach, so a fold
            // lands either in the set being taken or in a fresh one, never in between.
            FileChangeFollowUpMerger.Merge(pending.Changes, changes);
            pending.Batches++;
            // Counts are captured under the lock so the log outside it reports a consistent state.
            merged = pending.Changes.Count;
            batches = pending.Batches;
        }

        LogFileChangesMergedIntoFollowUp(
            logger, agentId, changes.Count, merged, batches);

        // Exit-race net: the lock-free IsRunning
        // above can read "running" just as the run exits — the run will
        // then never dispatch the changeset this call lodges, and
        // without this check it would sit in _pending until something
        // else dispatches it (the next run, which may never come).
        // When the run is gone by now, try to claim the set back and
        // dispatch it — skipped when the exiting run (or another
        // concurrent fold) already claimed it.
        if (!IsRunning(agentId))
        {
            // Safe to reach from several threads: DispatchFollowUp's Remove under _pendingGate
            // lets only one caller claim the set.
            DispatchFollowUp(agentId);
        }

        return true;
    }

    /// <summary>
    /// The agent was removed (deleteAgent): marks it removed and drops
    /// its pending follow-up so a trigger queued behind its gate
    /// declines via the Removed outcome once it acquires, instead of
    /// resurrecting a deleted agent's artifacts. The lock object itself
    /// is kept: disposing it could race a waiter that looked it up but
    /// had not entered Wait yet (ObjectDisposedException), which is the
    /// far worse failure than keeping one small semaphore.
    /// </summary>
    public void Forget(string agentId)
    {
        // A never-forgotten agent reads 0 through GetValueOrDefault, so the first Forget (1) is
        // always a change.
        _removals.AddOrUpdate(agentId, 1, static (_, n) => n + 1);
        lock (_pendingGate)
        {
            // Forget does not touch the semaphore, so a run in flight still exits normally; only
            // its follow-up is discarded.
            _pending.Remove(agentId);
        }
    }

    /// <summary>
    /// Dispatches the agent's pending follow-up once its gate is free,
    /// in an isolated task: the dispatch may itself enter a run (and
    /// queue behind the gate) — its completion must not depend on the
    /// caller's stack. The pending set is detached under
    /// <see cref="_pendingGate"/> BEFORE the dispatch task starts, so a
    /// change folded while the follow-up runs accumulates into a fresh
    /// set for the next dispatch — nothing a run reads is later lost.
    /// </summary>
    private void DispatchFollowUp(string agentId)
    {
        PendingFollowUp pending;
        lock (_pendingGate)
        {
            // The Remove is the claim. Exit and an exit-race fold may both get here, and the loser
            // returns.
            if (!_pending.Remove(agentId, out pending))
            {
                return;
            }
        }

        // ToList() takes each entry's final (winning) FileChangeInfo
        // out of the Changes dictionary — the dictionary is owned by
        // this thread once detached above.
        var changes = pending.Changes.Values.ToList();
        LogFollowUpDispatched(
            logger, agentId, changes.Count, pending.Batches,
            (DateTimeOffset.UtcNow - pending.FirstQueuedAt).TotalSeconds);

        // Fire-and-forget. The dispatcher may wait on the gate, and the caller, possibly Exit in a
        // finally, must not block on that.
        _ = Task.Run(async () =>
        {
            try
            {
                await dispatchFollowUp(agentId, changes);
            }
            catch (Exception ex)
            {
                // Caught here because nothing awaits this task; an escaping exception would go
                // unobserved.
                LogFollowUpDispatchFailed(logger, agentId, ex);
            }
        });
    }

    [LoggerMessage(
        Level = LogLevel.Information,
        Message = "Agent {AgentId} is already running — trigger queued behind the current run")]
    private static partial void LogAgentQueued(ILogger logger, string agentId);

    [LoggerMessage(
        Level = LogLevel.Information,
        Message = "Agent {AgentId} was removed while a trigger waited behind its run — the queued trigger is dropped")]
    private static partial void LogQueuedTriggerDropped(ILogger logger, string agentId);

    [LoggerMessage(
        Level = LogLevel.Information,
        Message = "Agent {AgentId} is running — {Count} file change(s) merged into its pending follow-up ({Merged} file(s) from {Batches} batch(es) so far); one follow-up run will cover them when the current run ends")]
    private static partial void LogFileChangesMergedIntoFollowUp(
        ILogger logger,
        string agentId,
        int count,
        int merged,
        int batches);

    [LoggerMessage(
        Level = LogLevel.Information,
        Message = "Agent {AgentId}: dispatching the follow-up run for {Count} file(s) that arrived during the last run ({Batches} batch(es) over {Seconds:F0} s)")]
    private static partial void LogFollowUpDispatched(
        ILogger logger,
        string agentId,
        int count,
        int batches,
        double seconds);

    [LoggerMessage(
        Level = LogLevel.Error,
        Message = "Agent {AgentId}: the follow-up run for changes that arrived during the last run failed to dispatch")]
    private static partial void LogFollowUpDispatchFailed(ILogger logger, string agentId, Exception ex);

    private sealed class PendingFollowUp
    {
        public Dictionary<string, FileChangeInfo> Changes { get; } =
            FileChangeFollowUpMerger.NewPending();

        /// <summary>
        /// Number of folds merged into this set; several batches touching one path still count as
        /// one file.
        /// </summary>
        public int Batches { get; set; }

        /// <summary>
        /// Set when the first fold creates the set, so the dispatch log measures how long changes
        /// waited.
        /// </summary>
        public DateTimeOffset FirstQueuedAt { get; init; } = DateTimeOffset.UtcNow;
    }
}
