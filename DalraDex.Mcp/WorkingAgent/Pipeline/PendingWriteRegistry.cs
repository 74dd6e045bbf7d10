namespace DalraDex.Mcp.WorkingAgent.Pipeline;

using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

/// <summary>
/// Records the FS effects of tool calls so that an FS event arriving at the
/// pipeline can be attributed to the session, parent event id and depth that
/// caused it.
///
/// <para><b>Slot lifecycle.</b> A slot registered with both a session id and a
/// call id starts <i>held</i> (open-ended): its window begins only when the
/// registering call or session is closed:</para>
/// <list type="bullet">
///   <item><b>Call-scoped close:</b> <see cref="CloseCall"/> closes each held slot
///   registered by that call in that session.</item>
///   <item><b>Session-scoped close:</b> <see cref="CloseSession"/> closes each held
///   slot registered in that session.</item>
/// </list>
/// <para>A slot registered without a call id or session id is closed at
/// registration, so its window starts immediately.</para>
///
/// <para><b>Restart safety.</b> The registry is in-process state only and is
/// not persisted.</para>
/// </summary>
public sealed partial class PendingWriteRegistry
{
    private readonly IPipelineClock _clock;
    private readonly ILogger<PendingWriteRegistry>? _logger;
    /// <remarks>
    /// Purge cadence, not an eviction limit. Entries leave
    /// <see cref="PurgeExpired"/> only once closed <i>and</i> older than
    /// <see cref="Window"/>; a held entry survives every purge, so occupancy
    /// above this threshold is not by itself a leak.
    /// </remarks>
    private const int OpportunisticPurgeThreshold = 256;

    /// <summary>
    /// Paths differing only in letter case share one slot.
    /// </summary>
    private readonly ConcurrentDictionary<string, Slot> _entries =
        new(StringComparer.OrdinalIgnoreCase);

    public PendingWriteRegistry(
        IPipelineClock clock,
        TimeSpan? window = null,
        ILogger<PendingWriteRegistry>? logger = null)
    {
        _clock = clock;
        // The window defaults to 2000 ms.
        Window = window ?? TimeSpan.FromMilliseconds(2000);
        _logger = logger;
    }

    /// <summary>
    /// Number of entries currently held. Diagnostic only — useful for tests
    /// and log lines. Not a contract.
    /// </summary>
    public int Count => _entries.Count;

    /// <summary>Time window length, exposed for tests.</summary>
    public TimeSpan Window { get; }

    /// <summary>
    /// Record an FS effect. Later writes to the same normalized path replace the
    /// previous entry.
    /// <para>
    /// When the entry carries both a <see cref="PendingWriteEntry.CallId"/> and a
    /// <see cref="PendingWriteEntry.SessionId"/> it starts held and its window opens
    /// on <see cref="CloseCall"/> or <see cref="CloseSession"/>. Otherwise its
    /// window opens at registration.
    /// </para>
    /// <para>
    /// <paramref name="rootAgentId"/>, <paramref name="chainStartedAtUtc"/>,
    /// <paramref name="callId"/>, <paramref name="ruleLineage"/> and
    /// <paramref name="item"/> are optional and are stored on the entry unchanged
    /// for downstream consumers.
    /// </para>
    /// </summary>
    public PendingWriteEntry Register(
        FsWriteEffect effect,
        string sessionId,
        string? parentEventId,
        int parentDepth,
        string? rootAgentId = null,
        DateTimeOffset? chainStartedAtUtc = null,
        string? callId = null,
        IReadOnlyList<string>? ruleLineage = null,
        string? item = null)
    {
        // Normalizing here and in TryConsume lets different spellings of one file meet on a single
        // key.
        string normalizedPath = NormalizePath(effect.Path);
        var entry = new PendingWriteEntry(
            NormalizedPath: normalizedPath,
            Kind: effect.Kind,
            RegisteredAt: _clock.UtcNow,
            SessionId: sessionId,
            ParentEventId: parentEventId,
            ParentDepth: parentDepth,
            RootAgentId: rootAgentId,
            ChainStartedAtUtc: chainStartedAtUtc,
            CallId: callId,
            RuleLineage: ruleLineage,
            Item: item);
        // The indexer replaces any existing slot for the path, discarding its close time and its
        // set of consuming agents.
        _entries[normalizedPath] = new Slot(entry);

        // Held slots are never purged, so while more than 256 of them remain, every Register runs
        // a full purge pass.
        if (_entries.Count > OpportunisticPurgeThreshold)
        {
            PurgeExpired();
        }

        return entry;
    }

    /// <summary>
    /// Closes every held slot registered by a tool call in a session.
    /// Returns the number of windows opened.
    /// </summary>
    public int CloseCall(string sessionId, string callId)
    {
        // One timestamp for every slot closed here, so they all share the same window start.
        var closedAt = _clock.UtcNow;
        int closed = 0;
        // Values is a snapshot taken when the loop starts; slots registered during the loop are
        // not closed.
        foreach (var slot in _entries.Values)
        {
            // Session and call ids match case-sensitively, unlike paths. TryClose succeeds only on
            // a held slot, so already closed slots are neither moved nor counted.
            if (string.Equals(slot.Entry.SessionId, sessionId, StringComparison.Ordinal)
                && string.Equals(slot.Entry.CallId, callId, StringComparison.Ordinal)
                && slot.TryClose(closedAt))
            {
                closed++;
            }
        }

        if (closed > 0 && _logger is not null)
        {
            LogClosed(_logger, closed, sessionId, "tool call " + callId);
        }
        return closed;
    }

    /// <summary>
    /// Closes every held slot belonging to a session. Returns the number of
    /// windows opened.
    /// </summary>
    public int CloseSession(string sessionId)
    {
        var closedAt = _clock.UtcNow;
        int closed = 0;
        foreach (var slot in _entries.Values)
        {
            // A slot already closed by CloseCall keeps its earlier close time.
            if (string.Equals(slot.Entry.SessionId, sessionId, StringComparison.Ordinal)
                && slot.TryClose(closedAt))
            {
                closed++;
            }
        }

        if (closed > 0 && _logger is not null)
        {
            LogClosed(_logger, closed, sessionId, "the session");
        }
        return closed;
    }

    /// <summary>
    /// Removes any entries whose window has expired. Called opportunistically by
    /// <c>Register</c>; safe to invoke publicly for tests.
    /// <para>
    /// A held (open-ended) slot is never removed here: its window cannot have
    /// started yet.
    /// </para>
    /// </summary>
    public int PurgeExpired()
    {
        // Example: with a 2000 ms window at T+10s the cutoff is T+8s; a slot closed at T+7.9s is
        // removed, one closed exactly at T+8s stays.
        var cutoff = _clock.UtcNow - Window;
        int removed = 0;
        // Enumerating while other threads add or remove entries is allowed; those changes may or
        // may not be observed.
        foreach (var kvp in _entries)
        {
            if (!kvp.Value.IsHeld
                && kvp.Value.ClosedAt < cutoff
                && _entries.TryRemove(kvp.Key, out _))
            {
                removed++;
            }
        }
        return removed;
    }

    /// <summary>
    /// Try to attribute an arriving FS event to a registered pending write.
    /// <para>
    /// <b>Match by path only</b> — the normalized path, compared case-insensitively.
    /// A held entry is returned without being consumed. A closed entry older than
    /// <see cref="Window"/> is evicted and yields <c>null</c>. Otherwise the entry
    /// is returned once per consuming agent; a repeat consumption by the same
    /// agent yields <c>null</c>.
    /// </para>
    /// </summary>
    public PendingWriteEntry? TryConsume(string path, string changeType, string consumingAgentId)
    {
        string normalized = NormalizePath(path);
        if (!_entries.TryGetValue(normalized, out var slot))
        {
            return null;
        }

        // Every event for a held path gets the entry and leaves no consumption mark, so once the
        // slot closes each agent can still consume it once.
        if (slot.IsHeld)
        {
            // The call is still running, so its effects are not all known: the
            // held record is returned but NOT consumed.
            return slot.Entry;
        }

        // Age counts from close, not registration, so a long-running call does not use up the
        // window.
        var age = _clock.UtcNow - slot.ClosedAt;
        // An entry aged exactly Window is still returned, matching PurgeExpired, which keeps
        // entries closed exactly at the cutoff.
        if (age > Window)
        {
            // Evict the stale entry now so a retry doesn't see the
            // same mismatch.
            _entries.TryRemove(normalized, out _);
            // The entry is evicted either way; the warning fires only when no agent ever consumed
            // it.
            if (_logger is not null && !slot.WasConsumed)
            {
                // A registration that no consumer claimed before the window
                // elapsed. A run of these suggests a debounce set above
                // PendingWriteRegistry.Window.
                LogEntryExpiredBeforeConsumption(
                    _logger,
                    normalized,
                    age.TotalMilliseconds,
                    Window.TotalMilliseconds,
                    consumingAgentId);
            }
            return null;
        }

        // Consumption is tracked per agent, so several agents can each attribute the same write
        // once.
        if (!slot.TryMarkConsumed(consumingAgentId))
        {
            // This agent already consumed the entry.
            return null;
        }

        return slot.Entry;
    }

    [LoggerMessage(
        Level = LogLevel.Debug,
        Message = "PendingWriteRegistry: closed {Count} held registration(s) in session {SessionId} via {Closer} — their window starts now")]
    private static partial void LogClosed(
        ILogger logger, int count, string sessionId, string closer);

    [LoggerMessage(
        Level = LogLevel.Warning,
        Message = "PendingWriteRegistry: registration for {Path} expired before consumption (age={AgeMs}ms since its tool call closed > window={WindowMs}ms, consumer={ConsumingAgentId}) — origin falls back to User; if this recurs for the same agent, Watch.DebounceMs may be set above PendingWriteRegistry.Window, silently defeating Cascade-origin/depth-ceiling detection")]
    private static partial void LogEntryExpiredBeforeConsumption(
        ILogger logger, string path, double ageMs, double windowMs, string consumingAgentId);

    /// <summary>
    /// Normalize a path for slash-consistent lookup.
    /// Permissive — only handles trivial variations (trailing separator,
    /// forward vs backward slashes, relative spellings). Does NOT prefix-match.
    /// </summary>
    internal static string NormalizePath(string? rawPath)
    {
        // Null, empty and whitespace-only input all map to string.Empty, so they share one key.
        if (string.IsNullOrWhiteSpace(rawPath))
            return string.Empty;

        // GetFullPath collapses relative and non-canonical spellings.
        string path = rawPath.Trim();
        string full;

        try
        {
            // Relative paths resolve against the process current directory, so the same relative
            // spelling maps to a different key if that directory changes.
            full = Path.GetFullPath(path);
        }
        catch (Exception)
        {
            // Malformed input — fall back to the literal
            // string rather than crash the hot path.
            full = path;
        }

        // Where the separator is already '/' this changes nothing; on Windows it makes both slash
        // forms one key.
        full = full.Replace('/', Path.DirectorySeparatorChar);

        // The length check keeps a one-character root such as "/" intact.
        if (full.Length > 1
            && full[full.Length - 1] == Path.DirectorySeparatorChar)
        {
            // Strip a trailing separator so
            // `foo/bar/` and `foo/bar` end up the same key.
            full = full.Substring(0, full.Length - 1);
        }

        return full;
    }

    /// <summary>
    /// All state changes go through atomic operations, so concurrent close, consume and purge calls
    /// see consistent values.
    /// </summary>
    private sealed class Slot
    {
        /// <summary>
        /// Zero means held; any other value is the close time in UTC ticks.
        /// </summary>
        private long _closedAtTicks;
        private readonly ConcurrentDictionary<string, byte> _consumedByAgentIds;

        public Slot(PendingWriteEntry entry)
        {
            Entry = entry;
            // Held (0) only when the entry can be closed by its call or session.
            _closedAtTicks = entry.CallId is null || entry.SessionId is null
                ? entry.RegisteredAt.UtcTicks
                : 0L;
            _consumedByAgentIds = new ConcurrentDictionary<string, byte>();
        }

        public PendingWriteEntry Entry { get; }

        /// <summary>
        /// Interlocked.Read keeps the 64-bit read atomic on 32-bit platforms too.
        /// </summary>
        public bool IsHeld => Interlocked.Read(ref _closedAtTicks) == 0L;

        public DateTimeOffset ClosedAt =>
            new(Interlocked.Read(ref _closedAtTicks), TimeSpan.Zero);

        /// <summary>
        /// The exchange only replaces zero, so the first close wins and later closes return false
        /// without moving the window.
        /// </summary>
        public bool TryClose(DateTimeOffset now) =>
            Interlocked.CompareExchange(ref _closedAtTicks, now.UtcTicks, 0L) == 0L;

        /// <summary>
        /// TryAdd returns false when this agent id is already present, which is how a repeat
        /// consumption is rejected.
        /// </summary>
        public bool TryMarkConsumed(string agentId) =>
            _consumedByAgentIds.TryAdd(agentId, 0);

        public bool WasConsumed => !_consumedByAgentIds.IsEmpty;
    }
}
