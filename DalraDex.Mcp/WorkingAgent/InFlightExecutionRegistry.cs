using System.Collections.Concurrent;

namespace DalraDex.Mcp.WorkingAgent;

/// <summary>
/// Tracks running background executions by session id so a logic change can cancel them.
/// </summary>
/// <remarks>
/// <para>
/// Every tracked execution is registered with the non-null removal source its caller passed;
/// cancelling that source is how a tracked run is stopped.
/// </para>
/// <para>
/// Why this exists: an optimization written mid-run reloads the agent's logic on its next invocation,
/// but an execution that started before the change kept running on the old rules. Cancelling the
/// token stops the running agent at its next await point, so the swap takes effect at once rather
/// than merely eventually.
/// </para>
/// </remarks>
public sealed class InFlightExecutionRegistry
{
    /// <summary>
    /// Ordinal comparer: session ids that differ only in case are separate entries.
    /// </summary>
    private readonly ConcurrentDictionary<string, Entry> _entries = new(StringComparer.Ordinal);

    /// <summary>How many executions are currently being tracked.</summary>
    public int Count => _entries.Count;

    /// <summary>
    /// Registers a running session.
    /// </summary>
    /// <param name="sessionId">The session's id.</param>
    /// <param name="agentId">The agent it is running, so a logic change can find it by agent.</param>
    /// <param name="removal">The source the caller passed for the run's removal.</param>
    /// <returns>A handle whose disposal deregisters the session once it has finished.</returns>
    public IDisposable Track(string sessionId, string agentId, CancellationTokenSource removal)
    {
        ArgumentException.ThrowIfNullOrEmpty(sessionId);
        ArgumentException.ThrowIfNullOrEmpty(agentId);
        ArgumentNullException.ThrowIfNull(removal);

        // Overwrites any entry already under this id, and a handle removes by id alone, so any
        // handle for the id deregisters whatever entry is current.
        _entries[sessionId] = new Entry(agentId, removal);
        return new Handle(this, sessionId);
    }

    /// <summary>
    /// Cancels every tracked execution that belongs to <paramref name="agentId"/>.
    /// </summary>
    /// <returns>How many executions were cancelled.</returns>
    public int CancelForAgent(string agentId)
    {
        var cancelled = 0;
        // Enumeration takes no lock; entries tracked or disposed during the loop may or may not be
        // visited.
        foreach (var (_, entry) in _entries)
        {
            // A null or empty agentId matches nothing, because Track rejects empty agent ids; the
            // result is then zero.
            if (!string.Equals(entry.AgentId, agentId, StringComparison.Ordinal)) continue;
            try
            {
                // Cancelling an already-cancelled source does not throw, so the count is matching
                // entries, not runs newly stopped.
                entry.Cts.Cancel();
                cancelled++;
            }
            catch (ObjectDisposedException)
            {
                // The run ended between the snapshot and the cancel; nothing left to stop.
            }
        }

        return cancelled;
    }

    /// <summary>Whether a session is currently tracked.</summary>
    public bool IsTracked(string sessionId) => _entries.ContainsKey(sessionId);

    private sealed record Entry(string AgentId, CancellationTokenSource Cts);

    private sealed class Handle(InFlightExecutionRegistry owner, string sessionId) : IDisposable
    {
        /// <summary>
        /// Only deregisters; the source stays the caller's to dispose. A second Dispose finds
        /// nothing and does nothing.
        /// </summary>
        public void Dispose() => owner._entries.TryRemove(sessionId, out _);
    }
}
