using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading.Channels;
using DalraDex.IO;
using DalraDex.Mcp.Telemetry;
using DalraDex.Mcp.WorkingAgent;
using DalraDex.Mcp.WorkingAgent.Delegation;
using DalraDex.Mcp.WorkingAgent.Pipeline;
using MelnoTro.Host.Protocol;

namespace DalraDex.Mcp.Sessions;

/// <summary>
/// One agent thread in the process table. The primary identity is our generated
/// <see cref="SessionId"/> — agent threads are plain, dumb processes with no platform logic,
/// and the same code runs on every platform.
/// </summary>
public sealed class AgentSession : IAsyncDisposable
{
      /// <summary>
      /// Held as an int so Volatile can read and write it; the State property casts to and from the
      /// enum.
      /// </summary>
      private int _state = (int)AgentSessionState.Pending;
      /// <summary>
      /// Starts at 0 and only ever increases, so two snapshots are equal only if no cancel happened
      /// between them.
      /// </summary>
      private int _cancelEpoch;

      /// <summary>MCP's own id for this session (returned by create_agent). Stable
      /// for the lifetime of the calling MCP process.</summary>
      public required string SessionId { get; init; }

      /// <summary>The platform-adapter channel id used for inbound/outbound routing.
      /// Uses a single fixed "mcp-client" channel; later versions may
      /// introduce per-terminal channels.</summary>
      public required string ChannelId { get; init; }

      /// <summary>How many interrupts this session has had. Bumped through
      /// <see cref="NoteCancel"/>.
      /// A gated operation snapshots this on entry and checks it again after the
      /// person's answer: if it moved, the answer is from a cancelled turn and is
      /// discarded. Epochs rather than one-shot flags, because a
      /// cancelled operation's answer may arrive after yet another cancel.</summary>
      public int CancelEpoch => Volatile.Read(ref _cancelEpoch);

      /// <summary>Bumps <see cref="CancelEpoch"/> — see its doc.</summary>
      public void NoteCancel() => Interlocked.Increment(ref _cancelEpoch);

      /// <summary>Current lifecycle state. Thread-safe via Interlocked.</summary>
      public AgentSessionState State
      {
            // Plain volatile read and write, not compare-exchange: any caller can overwrite any
            // state, with no transition check here.
            get => (AgentSessionState)Volatile.Read(ref _state);
            set => Volatile.Write(ref _state, (int)value);
      }

      /// <summary>Path the manager spawned the agent with (for diagnostics / for filer-lens-write evidence).</summary>
      /// <summary>True while the child is still starting up, before it takes its first turn.</summary>
      public bool IsBusy => State is AgentSessionState.Spawning or AgentSessionState.Starting;

      public string? ExplorerPath { get; set; }

      /// <summary>Session id the agent process reported on its ready event.
      /// Distinct from <see cref="SessionId"/> when a resume mint takes effect.</summary>
      public string? ActualSessionId { get; set; }

      /// <summary>The agent process itself. Null until <see cref="ISessionRunner.LaunchAsync"/>
      /// returns, and null again after the session is released.</summary>
      public Process? Process { get; set; }


      /// <summary>Transcript path the agent reported for its session.</summary>
      public string? TranscriptPath { get; set; }

      /// <summary>Whether this session is a first-class working agent —
      /// otherwise it is a generic explorer agent.</summary>
      public bool IsWorkingAgent { get; init; }

      /// <summary>Plugin names this session may use.</summary>
      public IReadOnlyList<string>? PluginAllowList { get; init; }

      /// <summary>Paths foreign to the session's write scope.</summary>
      public IReadOnlyList<string>? ForeignWritePaths { get; init; }

      /// <summary>Paths the session may only write.</summary>
      public IReadOnlyList<string>? WriteOnlyPaths { get; init; }

      /// <summary>Item paths the session's write scope covers.</summary>
      public IReadOnlyList<string>? ItemPaths { get; init; }

      /// <summary>Root of the session's write scope, when one is set.</summary>
      public string? WriteScopeRoot { get; init; }

      /// <summary>
      /// Why a write to <paramref name="fullPath"/> is refused by the session's write scope;
      /// <c>null</c> when the session has no scoped paths or the scope allows it.
      /// </summary>
      public string? WriteRefusal(string fullPath)
      {
            // Neither list populated means no scope at all, so every path is allowed.
            if (ForeignWritePaths is not { Count: > 0 } && WriteOnlyPaths is not { Count: > 0 })
                  return null;

            // Without WriteScopeRoot, the root falls back to the target's own path root (for
            // "C:\x\y.txt", "C:\") and WriteOnlyPaths are dropped, so only ForeignWritePaths and
            // ItemPaths constrain the write.
            var scope = new ItemWriteScope(
                  WriteScopeRoot ?? Path.GetPathRoot(Path.GetFullPath(fullPath)),
                  ForeignWritePaths,
                  WriteScopeRoot is null ? null : WriteOnlyPaths,
                  ItemPaths);
            // A null refusal means the write is allowed.
            return scope.Refusal(fullPath);
      }

      /// <summary>Folder path associated with this session.</summary>
      public string? FolderPath { get; set; }

      /// <summary>The delegation chain this turn descends, when it is delegated.
      /// Null for a turn that did not descend one.</summary>
      public DelegationChain? ActiveChain { get; set; }
      /// <summary>Why this working-agent session could not complete its startup reads and MCP
      /// readiness invariant. The failed startup turn is emitted before this terminal reason.</summary>
      public (string ExceptionType, string Message)? InitFatalReason { get; set; }
      /// <summary>Why the last Working Agent turn delivered no answer. <c>null</c>
      /// when the turn delivered one. Transient turn state: overwritten by the next
      /// turn, never durable.</summary>
      public string? LastTurnUnfulfilledReason { get; set; }
      /// <summary>Why the last Working Agent turn failed because its forced answer could not be
      /// written through MCP.</summary>
      public string? LastTurnAnswerFailedReason { get; set; }
      /// <summary>
      /// Backing field so reads and writes go through Volatile; the turn that sets it and the
      /// loggers that read it may run on different threads.
      /// </summary>
      private string? _turnId;

      /// <summary>The identifier of the Working Agent turn in flight (correlation in OTel traces
      /// and gate-denial logs). Transient turn state, overwritten by the next turn and never durable.</summary>
      public string? TurnId
      {
            get => Volatile.Read(ref _turnId);
            set => Volatile.Write(ref _turnId, value);
      }

      /// <summary>The reroute the last Working Agent turn found to be in flight when the agent
      /// turn exited: (verb, cause). <c>null</c> when the agent turn exited unprompted.</summary>
      public (string Target, string Reason)? LastTurnRerouted { get; set; }

      // === plugin lifecycle ===
      private readonly ConcurrentQueue<FsWriteEffect> _pluginWrites = new();
      /// <summary>
      /// Concurrent queues let several tool calls record at once; a drain returns them in enqueue
      /// order.
      /// </summary>
      private readonly ConcurrentQueue<OutboundSend> _outboundSends = new();

      /// <summary>Records a write on behalf of an approved plugin call, drained by the
      /// lifecycle at workload end (architecture v2: plugin ⇒ materialized).</summary>
      public void RecordPluginWrite(FsWriteEffect effect) => _pluginWrites.Enqueue(effect);

      /// <summary>Removes and returns all plugin writes recorded since the last drain.</summary>
      public IReadOnlyList<FsWriteEffect> DrainPluginWrites()
      {
            // An item enqueued while this loop runs is either returned now or left for the next
            // drain, and is never lost.
            var drained = new List<FsWriteEffect>();
            while (_pluginWrites.TryDequeue(out var effect))
                  drained.Add(effect);
            return drained;
      }

      /// <summary>Records an outbound send, drained by the
      /// lifecycle at workload end (architecture v2).</summary>
      public void RecordOutboundSend(OutboundSend send) => _outboundSends.Enqueue(send);

      /// <summary>Removes and returns all outbound sends recorded since the last drain.</summary>
      public IReadOnlyList<OutboundSend> DrainOutboundSends()
      {
            // Same drain rule as plugin writes: a send enqueued during the loop lands in this
            // batch or the next one.
            var drained = new List<OutboundSend>();
            while (_outboundSends.TryDequeue(out var send))
                  drained.Add(send);
            return drained;
      }

      // === provenance: governor guards that fired ===
      /// <summary>
      /// Read-only snapshot of the most recent turn's governor guard activity: a governor
      /// name mapped to the guard that fired (e.g. <c>"ReadGovernor" → "PerPathReadCap"</c>)
      /// or, for a turn that fired several, a comma-separated list of guards in firing order.
      /// <c>null</c> when no turn has run yet, or the most recent turn had no guard activity.
      /// </summary>
      public IReadOnlyDictionary<string, string>? GuardsSnapshot()
      {
            // Returns null rather than an empty map, so "no guard activity" has a single
            // representation.
            if (LastTurnGuards.IsEmpty) return null;
            // A copy sorted by ordinal key: callers get a stable order, and later turns that
            // mutate LastTurnGuards do not show through.
            return new SortedDictionary<string, string>(LastTurnGuards, StringComparer.Ordinal);
      }

      /// <summary>The allow-list the broker handed the most recent working-agent turn: the verbs
      /// the agent is most recently known to have been offered. <c>null</c> until a working-agent
      /// turn has returned one the host could read.</summary>
      public IReadOnlyList<string>? OfferedToolNames { get; set; }

      /// <summary>Background task that pumps the agent process's stderr into the
      /// terminal. Started by <see cref="AgentProcessManager.CreateAsync"/> and awaited
      /// during teardown.</summary>
      public Task? StderrPumpTask { get; set; }

      /// <summary>Outbound channel from the session's stdout reader to
      /// <see cref="AgentSessionPlatformClient"/>. Unbounded because the session
      /// read loop must not block on consumer backpressure: a HITL gate that
      /// parks the consumer must not strand status events the pending turn
      /// still needs to process.</summary>
      private readonly Channel<ServerEvent> _events = Channel.CreateUnbounded<ServerEvent>(
            new UnboundedChannelOptions { SingleWriter = false });

      /// <summary>Read end of the event channel.</summary>
      public ChannelReader<ServerEvent> Events => _events.Reader;

      /// <summary>Publish an outbound event. Dropped silently after <see cref="Complete"/>.</summary>
      public void Publish(ServerEvent evt) => _events.Writer.TryWrite(evt);

      /// <summary>Close the outbound channel. Idempotent.</summary>
      public void Complete() => _events.Writer.TryComplete();

      // === inbound command queue (agent lifecycle redesign) ===
      private readonly Channel<ServerRequest> _inbox = Channel.CreateUnbounded<ServerRequest>(
            new UnboundedChannelOptions { SingleWriter = false });

      /// <summary>Read end of the inbound command queue, consumed by the per-session
      /// command loop (<see cref="AgentSessionPlatformClient.RunAsync"/>).</summary>
      public ChannelReader<ServerRequest> Inbox => _inbox.Reader;

      /// <summary>Enqueues a command for the per-session command loop. This is the
      /// session's only command path: MCP never writes stdin again, so the queue is
      /// the sole ordering authority. Dropped silently after
      /// <see cref="CompleteInbox"/>.</summary>
      public void EnqueueCommand(ServerRequest cmd) => _inbox.Writer.TryWrite(cmd);

      /// <summary>Closes the inbound command queue. Idempotent.</summary>
      public void CompleteInbox() => _inbox.Writer.TryComplete();

      // === readiness ===
      /// <summary>
      /// READY gate:
      /// every per-session wait (approval, settings reload) awaits this first. Completes once
      /// <see cref="AgentProcessManager.CreateAsync"/> has read both paths, after a readiness read.
      /// A session whose read failed carries the reason; its waits end with it instead of
      /// blocking until the channel closes.
      /// </summary>
      private readonly TaskCompletionSource<string> _readyTcs = new();

      /// <summary>Awaits the READY gate, or the fault that ended
      /// it (surfaces as the exception). Cancellable through <paramref name="ct"/>.</summary>
      public Task WaitForReadyAsync(CancellationToken ct) => _readyTcs.Task.WaitAsync(ct);

      /// <summary>Opens the READY gate once both paths are read;
      /// no-op if already open or faulted — the first completion wins.</summary>
      public void SetReady() => _readyTcs.TrySetResult(string.Empty);

      /// <summary>
      /// Whether the READY gate opened normally (as opposed to faulted or not yet open). A
      /// session that failed to initialize faults its gate (see <see cref="SetFailed"/>); the
      /// wrapper checks this to roll back the map and dispose the session it spun up, so a failed
      /// init never strands a zombie.
      /// </summary>
      public bool IsReady => _readyTcs.Task.IsCompletedSuccessfully;

      /// <summary>
      /// Faults the READY gate so every per-session wait (create, attach,
      /// continue, approval) ends with the reason instead of blocking to the
      /// bound. The session is gone; the gate's terminal state says so.
      /// </summary>
      public void SetFailed(string reason)
      {
            // TrySetException succeeds only for the first completion; after SetReady the gate
            // stays open and IsReady stays true.
            if (_readyTcs.TrySetException(new InvalidOperationException(reason)))
            {
                  // observed by construction: every wait status-maps the fault
                  _ = _readyTcs.Task.Exception;
            }
      }

      /// <summary>
      /// Marks the session ended and faults its gate with <paramref name="reason"/>.
      /// The session is no longer reusable (the choice for a completed turn is a fresh agent).
      /// </summary>
      public void MarkEnded(string reason)
      {
            // State is written before the gate faults, so a waiter woken by the fault already
            // reads Ended.
            State = AgentSessionState.Ended;
            SetFailed(reason);
      }

      // === lifecycle ===
      /// <summary>Synchronous callback fired by <see cref="DisposeAsync"/> before the
      /// awaited teardown. Used by lifecycle-bearing plugins to remove their workload
      /// registration — cancellation (architecture v2) — independent of whether
      /// the wrapper's normal exit path runs <c>ConcludeAsync</c>.</summary>
      private Action? _onDispose;

      /// <summary>
      /// One slot: a second registration replaces the first, and DisposeAsync runs at most one
      /// action.
      /// </summary>
      internal void OnDispose(Action action) => _onDispose = action;

      /// <summary>
      /// Tears the session down: runs the dispose callback, closes the event channel,
      /// terminates the agent process tree and releases its handle. Best-effort — every step
      /// swallows exceptions because dispose is also reached from the
      /// app-shutdown path where partial failure is acceptable.
      /// </summary>
      public async ValueTask DisposeAsync()
      {
            // Remove the plugin workload registration (cancellation) first — synchronously —
            // so a heartbeat racing teardown sees the registration gone.
            Interlocked.Exchange(ref _onDispose, null)?.Invoke();

            // Closing the event channel before the kill ends readers of Events; events published
            // after this are dropped.
            _events.Writer.TryComplete();

            // Tree termination goes through the TerminateTree function seam.
            // Default: process-tree kill.
            if (Process is { HasExited: false } proc)
            {
                  // Kill failures are swallowed because the process may exit between the HasExited
                  // check and the kill.
                  try { await TerminateTree(Process); }
                  catch { /* already gone */ }
                  // The exit wait is capped at 5 seconds so teardown cannot hang on a process that
                  // ignores the kill.
                  try { await Process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(5)); }
                  catch { /* still gone, or the deadline passed */ }
            }

            // The handle is released even when the kill failed or the wait timed out.
            ReleaseProcess();
      }

      /// <summary>
      /// Disposes the spawn's native process handle without terminating it.
      /// </summary>
      public void ReleaseProcess()
      {
            // Taking a local copy lets a repeated call, or a call after DisposeAsync, find null
            // and return without disposing twice.
            var proc = Process;
            if (proc is null) return;

            // The property is cleared before Dispose, so later readers see null rather than a
            // disposed Process.
            Process = null;
            proc.Dispose();
      }

      // Function seam over the process-tree kill; defaults to the production
      // implementation. Tests override to simulate a kill that fails to land.
      public Func<Process, Task> TerminateTree { get; set; } = proc =>
      {
            // Kills the whole tree, including any grandchildren. The kill is synchronous and
            // wrapped in a completed task to fit the seam's signature.
            proc.Kill(entireProcessTree: true);
            return Task.CompletedTask;
      };

      /// <summary>When the agent process actually started (stdin + stdout/stderr pumps
      /// wired). Used by diagnostics; not load-bearing for routing.</summary>
      public DateTimeOffset SpawnedAt { get; init; } = DateTimeOffset.UtcNow;

      /// <summary>When the session last saw activity.</summary>
      public DateTimeOffset LastActivityAt { get; set; } = DateTimeOffset.UtcNow;

      /// <summary>Per-session chat grants.</summary>
      public ChatGrants Grants { get; } = new();
      /// <summary>Per-session tally of fully-approved write operations the session's
      /// own agent has initiated. (The user
      /// need not cross-reference the log.)</summary>
      public ApprovalTurnLedger ApprovalLoad { get; } = new();

      /// <summary>Guards fired during the most recent turn, by reporting governor: the governor
      /// name mapped to the guard that fired — or, for a turn on which one governor's guards
      /// fired more than once, a comma-separated list of them in firing order — (e.g.
      /// <c>{"ReadGovernor": "PerPathReadCap,SearchBackpressure"}</c>). Reset at turn start.</summary>
      public ConcurrentDictionary<string, string> LastTurnGuards { get; } =
            new(StringComparer.Ordinal);
      /// <summary>Paths the agent's own authorized writes produced this turn (create and modify),
      /// keyed case-insensitively. Reset at turn start.</summary>
      public ConcurrentDictionary<string, int> VersionedThisTurn { get; } =
            new(StringComparer.OrdinalIgnoreCase);

      /// <summary>Paths CREATED this turn, keyed case-insensitively; the value is unused.
      /// Reset at turn start.</summary>
      public ConcurrentDictionary<string, byte> CreatedThisTurn { get; } =
            new(StringComparer.OrdinalIgnoreCase);
}
