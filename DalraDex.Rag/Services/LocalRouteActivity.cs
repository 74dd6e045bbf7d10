namespace DalraDex.Rag.Services;

/// <summary>
/// Records when each local inference gateway route (session) was last used, keyed by the pinning
/// session id. The gateway poller reads it through <see cref="LocalInferenceState"/> to age the
/// transcriber / embedder idle unpin — per route, and only after an hour quiet.
/// </summary>
/// <remarks>
/// <para>
/// This is the ONLY producer of gateway idle-unpin activity: the local gateway endpoints are
/// tokenless, so the router (which only sees authenticated traffic) can never attribute their
/// load to its real sessions; the gateway endpoints therefore call <see cref="Mark"/> explicitly
/// when they serve real work (`/v1/audio/transcriptions`, `/v1/embeddings`).
/// </para>
/// <para>
/// Deliberately narrower than <c>ModelBroker</c>'s profile activity, which orchestration chores
/// also count. Keeping the clocks separate is what lets a live gateway route re-pin on its next
/// real request instead of coasting out a chore's last breath. Also deliberately outside the
/// broker: it is a DI singleton, and nothing here is app state.
/// </para>
/// </remarks>
public sealed class LocalRouteActivity
{
    /// <summary>
    /// One hour: the window within which the poller's still-in-use probes must confirm the last
    /// gateway request really produced no entry — pins an interactive client's long between-call
    /// pause (a lecture, a meeting) as insurance should a capture ever get lost.
    /// </summary>
    internal static readonly long StaleAfterMs = (long)TimeSpan.FromHours(1).TotalMilliseconds;

    private readonly Func<long> _clockMs;
    private readonly Dictionary<string, long> _last;

    public LocalRouteActivity(Func<long>? clockMs = null)
    {
        // TickCount64 counts milliseconds since boot, so wall-clock changes don't shift idle ages.
        _clockMs = clockMs ?? (() => Environment.TickCount64);
        // Ordinal: session ids are opaque GUIDs — mirrors sibling session-keyed maps.
        _last = new Dictionary<string, long>(StringComparer.Ordinal);
    }

    /// <summary>Record that the gateway just served real work for a route's session.</summary>
    public void Mark(string session)
    {
        // A null session records nothing. An empty string is still stored as a key.
        if (session == null)
        {
            return;
        }
        var now = _clockMs();
        // Dictionary is not thread-safe, so every read and write of the map takes this same lock.
        lock (_last)
        {
            _last[session] = now;
            // A route's session id is stable for the host's life, so the map needs no eviction
            // under normal use; the past hour's marks are the ceiling of real keys, and marking
            // only ever happens on gateway traffic. The guard below is pure defense against a
            // session-id-generating churn (should one ever show up), and prunes past an hour —
            // stale data the reader already ignores, so the cheap bound loses nothing.
            if (_last.Count > 64)
            {
                // Keys are copied with ToList before removal, because removing from a Dictionary
                // while enumerating it throws. Only entries older than an hour go, so more than 64
                // marks within the hour all stay. For example, with now = 5,000,000, an entry at
                // 1,300,000 is 3,700,000 ms old, past 3,600,000, and is dropped.
                foreach (var g in _last.Where(kv => now - kv.Value > StaleAfterMs).Select(kv => kv.Key).ToList())
                {
                    _last.Remove(g);
                }
            }
        }
    }

    /// <summary>The last gateway use of a session, in the clock's milliseconds (0 = never).</summary>
    public long LastMs(string session)
    {
        // Returns 0 both for sessions never marked and for sessions pruned as stale.
        lock (_last) { return _last.TryGetValue(session, out var t) ? t : 0L; }
    }
}
