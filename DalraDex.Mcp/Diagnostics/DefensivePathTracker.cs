using System.Collections.Concurrent;
using System.Collections.Frozen;

namespace DalraDex.Mcp.Diagnostics;

/// <summary>
/// One defensive-path firing — a code path that would previously have thrown an
/// untyped exception (or died silently) and now recovered. Held in a bounded ring
/// so <c>hs_health</c> can show the last handful without the buffer growing.
/// </summary>
public sealed record DefensivePathEvent(
    DateTimeOffset AtUtc,
    string Category,
    string Detail);

/// <summary>
/// Counts and records the instances where a defensive path in the codebase has
/// fired this session. A defensive path tells the
/// system to keep moving after a rejection (skip a malformed entry, stop descending
/// at a reparse point, treat an unreadable location as absent rather than fail the
/// whole call); because the recovery succeeded, none of it is an error, and none of
/// it is logged at a level that would page anyone. So a pattern — the same fallback
/// firing on every call — can run for weeks without a sound.
///
/// Surfacing the count through health is what makes such a pattern a finding rather
/// than an anecdote.
/// </summary>
public sealed class DefensivePathTracker : IDefensivePathTracker
{
    /// <summary>
    /// The ring keeps at most 200 events. RecentEvents returns only a newest-first slice of it, 50
    /// by default.
    /// </summary>
    private const int Capacity = 200;

    /// <summary>
    /// Queue&lt;T&gt; is not thread-safe, so every read and write of _events goes through this
    /// lock.
    /// </summary>
    private readonly object _lock = new();
    private readonly Queue<DefensivePathEvent> _events = new();

    /// <summary>
    /// Records that the defensive path <paramref name="category"/> just fired.
    /// </summary>
    /// <param name="category">
    /// A fixed token naming the path: <c>"ArchiveCycle"</c>,
    /// <c>"ProjectHooks.Logs"</c>, <c>"ProjectHooks.PostToolUseFailure"</c>,
    /// <c>"InstructionManifest"</c>. Categories, not free text, so the count
    /// aggregates — "ArchiveCycle fired 40 times" is a finding, forty distinct
    /// messages are not.
    /// </param>
    /// <param name="detail">What was rejected and why, for the ring buffer.</param>
    public void Record(string category, string detail)
    {
        lock (_lock)
        {
            _events.Enqueue(new DefensivePathEvent(DateTimeOffset.UtcNow, category, detail));
            // This evicts oldest-first. When the 201st event arrives, the first one recorded is
            // dropped, so the ring stays at exactly 200.
            while (_events.Count > Capacity)
            {
                _events.Dequeue();
            }
        }
    }

    /// <summary>
    /// Gets the most recent events (newest first), at most <paramref name="max"/>.
    /// </summary>
    public IReadOnlyList<DefensivePathEvent> RecentEvents(int max = 50)
    {
        // Queue enumerates oldest to newest, so Reverse yields newest first. A max of zero or less
        // returns an empty list.
        lock (_lock)
        {
            // Materialized inside the lock so the queue is never read mid-mutation.
            return [.. _events.Reverse().Take(max)];
        }
    }
}
