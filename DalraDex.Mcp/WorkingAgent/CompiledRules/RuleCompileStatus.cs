namespace DalraDex.Mcp.WorkingAgent.CompiledRules;

/// <summary>
/// The last word on whether a folder's rules compiled.
///
/// A third case alongside "no AGENTS.md" and "a valid AGENTS.md": this one means "the
/// AGENTS.md almost certainly has content and it would not compile", which is why the
/// status carries a <see cref="SourceHash"/> instead of living in a positional side file.
/// A status next to <c>AGENTS.md</c> with no hash meant "someone wrote this here", which
/// let any same-user process plant one beside an AGENTS.md it wrote itself. Content-addressing
/// closes that: the status only holds while the AGENTS.md is still byte-for-byte the file
/// a real compile failed on.
/// </summary>
public sealed record RuleCompileStatus(
    RuleCompileOutcome Outcome,
    string SourceHash,
    DateTimeOffset At,
    string? Reason)
{
    /// <summary>
    /// Every outcome other than Compiled counts as an outage, not only a failed compile.
    /// </summary>
    public bool IsOutage => Outcome != RuleCompileOutcome.Compiled;
}

/// <summary>
/// In-memory record of which watched folders are in a compile outage and which failed.
///
/// The "is this an outage?" question is answered far from where the counted events are: the
/// trigger dispatcher emits the might-have-fired signal, while the compile status is written
/// by the watcher / health checker. Keeping it in memory lets the dispatcher ask without
/// crossing the data home.
///
/// Sees only compiles that happened in the running process; health checks and watcher reloads
/// keep it populated while the app runs.
/// </summary>
public sealed class RuleCompileStatusRegistry
{
    /// <summary>
    /// Keys are Path.GetFullPath results compared ignoring case, so two spellings of one folder
    /// share an entry and one edge history.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, RuleCompileStatus> _byFolder =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Raised when a folder's status makes the transition from a valid compile to a failure.
    ///
    /// The outage window is opened here, at the failure itself, rather than counted off
    /// <see cref="RuleCompileStatus.At"/>: a status found broken only by a periodic health
    /// check would otherwise be backdated to whenever the AGENTS.md was written, charging
    /// the folder's counters for failures they had nothing to do with.
    /// </summary>
    public Func<string, RuleCompileStatus, Task>? OnOutageBegan { get; set; }

    /// <summary>
    /// Record <paramref name="status"/> for <paramref name="folderPath"/>.
    /// Returns <see langword="true"/> when this is a NEW outage — a non-outage status (or no prior
    /// status) being replaced by an outage one.
    ///
    /// This is the single place outage EDGES are observed, so every callsite goes through it:
    /// deriving an outage window from one path's poll cadence would under-measure compile-broken
    /// time whenever another path cleared the status in between and re-reported it.
    /// </summary>
    public bool Report(string folderPath, RuleCompileStatus status)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folderPath);
        var key = Path.GetFullPath(folderPath);
        var began = false;
        // The factories may run more than once when another thread races this key. began is
        // overwritten on each run, so it reflects the run whose value was stored.
        _byFolder.AddOrUpdate(key,
            _ =>
            {
                // With no prior status, any outage status is itself a new edge.
                began = status.IsOutage;
                return status;
            },
            (_, previous) =>
            {
                began = status.IsOutage && !previous.IsOutage;
                return status;
            });

        // Only the healthy → broken EDGE is the start of an outage; a repeat of "still missing"
        // or "still broken" must not reset the window or write another span.
        if (began)
        {
            // The handler is copied to a local so a concurrent reset to null between the check and
            // the call cannot throw.
            var handler = OnOutageBegan;
            // The handler is started and not awaited, so Report returns before it finishes.
            // Anything it throws stays in the discarded task.
            if (handler is not null)
                _ = handler(key, status);
        }

        return began;
    }

    public RuleCompileStatus? TryGet(string folderPath)
        => _byFolder.TryGetValue(Path.GetFullPath(folderPath), out var status) ? status : null;

    /// <summary>
    /// Forgetting a folder also forgets its edge state, so the next outage reported for it counts
    /// as a new one.
    /// </summary>
    public void Forget(string folderPath)
        => _byFolder.TryRemove(Path.GetFullPath(folderPath), out _);
}
