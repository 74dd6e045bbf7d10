using DalraDex.Mcp.WorkingAgent.Pipeline;

namespace DalraDex.Mcp.WorkingAgent.Delegation;

/// <summary>
/// Immutable cascade-chain accumulator for a single event-chain tree —
/// <c>event cleanup → messy-folder move → projects-folder process → resume-folder process</c>
/// flows through one <c>DelegationChain</c> across all four agents. A new incoming event only
/// keeps a chain while its origin kind is <see cref="PipelineEventOriginKind.Cascade"/> (see
/// <see cref="ResolveIncoming"/>) — any other causal kind resets to <see cref="Empty"/>, so an
/// unrelated user edit minutes later cannot inherit whatever depth a previous cascade left
/// behind. The cap (<see cref="MaxDepth"/>) plus the per-folder <see cref="Visited"/> set catch
/// transitive cycles (A → B → A) whose origin folders differ but whose destinations converge.
/// </summary>
/// <remarks>
/// <para>
/// <b>Field rationale:</b>
/// </para>
/// <list type="bullet">
///   <item><description>
///     <see cref="Depth"/> is the integer compared against <see cref="MaxDepth"/>. Each
///     <see cref="Advance"/> adds 1.
///   </description></item>
///   <item><description>
///     <see cref="Visited"/> accumulates the normalized folder path of every agent in the chain so
///     far, with the LAST entry being the most recently advanced-to folder.
///   </description></item>
///   <item><description>
///     <see cref="RootAgentId"/> is the id of the agent whose user-triggered run seeded the chain
///     — the head of the cascade, so an operator can trace where a cascade started.
///     <c>null</c> on <see cref="Empty"/> (no chain in flight).
///   </description></item>
///   <item><description>
///     <see cref="StartedAtUtc"/> is when the chain began. Stamped when
///     <see cref="Root(WorkingAgentEntry, DateTimeOffset?)"/> runs — i.e. at the root user-triggered
///     run, before any cascade emits exist. Advances inherit it unchanged.
///   </description></item>
/// </list>
/// </remarks>
public sealed record DelegationChain(
    int Depth,
    IReadOnlyList<string> Visited,
    string? RootAgentId = null,
    DateTimeOffset? StartedAtUtc = null,
    bool IsDelegatedChild = false,
    LineagePlan? Lineage = null,
    DelegatedTask? Delegated = null)
{
    /// <summary>5-deep cap. Hop counting: <c>Root.Advance(child1)</c> → <c>child1.Depth = 1</c>;
    /// <c>child1.Advance(child2)</c> → <c>child2.Depth = 2</c>; etc. <c>CanGrow</c> returns
    /// <c>Depth &lt; MaxDepth</c>, so a chain at depth 5 can no longer grow.</summary>
    public const int MaxDepth = 5;

    /// <summary>A cascade that has gone quiet for this long is no longer treated as the same unit of
    /// work; see <see cref="ResolveIncoming"/>.</summary>
    public static readonly TimeSpan LineageTtl = TimeSpan.FromMinutes(10);

    /// <summary>Empty chain: depth 0, no visited folders, no root, no start, not a delegated child.
    /// The initial value for the first emit in any user-triggered run.</summary>
    public static DelegationChain Empty { get; } = new(0, Array.Empty<string>());

    /// <summary>Seeds the chain at a user-triggered root run. Normalized folder of
    /// <paramref name="origin"/> goes into <see cref="Visited"/>[0];
    /// <see cref="RootAgentId"/> captures the agent's id (the head of the cascade);
    /// <see cref="StartedAtUtc"/> records when the chain began. <paramref name="startedAtUtc"/>
    /// defaults to <see cref="DateTimeOffset.UtcNow"/> when omitted.</summary>
    public static DelegationChain Root(WorkingAgentEntry origin, DateTimeOffset? startedAtUtc = null)
    {
        ArgumentNullException.ThrowIfNull(origin);
        // The root sits at depth 0, and its own folder is Visited[0], so a later hop back to it (A
        // → B → A) is caught by ContainsTarget.
        return new DelegationChain(
            0,
            [Normalize(origin.FolderPath)],
            origin.Id,
            startedAtUtc ?? DateTimeOffset.UtcNow);
    }

    /// <summary>Returns the chain after a target-agent dispatch: <c>Visited ⊕ childFolder</c>
    /// and <c>Depth + 1</c>. Caller pre-checks <see cref="CanGrow"/> for fail-fast at the gate.
    ///
    /// <para>Lineage metadata — <see cref="RootAgentId"/> and <see cref="StartedAtUtc"/> — is
    /// carried forward unchanged across the advance. The result is always marked as a delegated
    /// child (<see cref="IsDelegatedChild"/>), with no <see cref="Lineage"/> and no
    /// <see cref="Delegated"/> task.</para></summary>
    public DelegationChain Advance(WorkingAgentEntry child)
    {
        ArgumentNullException.ThrowIfNull(child);
        // Builds a new list rather than appending to the current one, so the chain being advanced
        // keeps its own Visited.
        var next = new List<string>(Visited.Count + 1);
        next.AddRange(Visited);
        next.Add(Normalize(child.FolderPath));
        // Passing true sets IsDelegatedChild; Lineage and Delegated take their null defaults, so a
        // task never carries on to the next hop. Example: Root(A) is depth 0 with [A]; Advance(B)
        // gives depth 1 with [A, B].
        return new DelegationChain(Depth + 1, next, RootAgentId, StartedAtUtc, true);
    }

    /// <summary>True when <paramref name="folderPath"/>'s normalized form is in <see cref="Visited"/>.
    /// Used by the cycle gate to catch A → B → A transitive cycles whose origin folders differ.</summary>
    public bool ContainsTarget(string folderPath)
    {
        var normalized = Normalize(folderPath);
        foreach (var visited in Visited)
        {
            // The match ignores case, so on a case-sensitive file system two folders differing
            // only in case count as one.
            if (string.Equals(visited, normalized, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>Re-seeds the chain at its own folder: <see cref="Visited"/> becomes just
    /// <paramref name="self"/>'s normalized folder and any <see cref="Delegated"/> task is dropped,
    /// while depth, root, start, lineage and the delegated-child flag are kept.</summary>
    public DelegationChain SeedSelf(WorkingAgentEntry self)
    {
        ArgumentNullException.ThrowIfNull(self);
        // The with-expression keeps Depth, so hops taken before re-seeding still count toward
        // MaxDepth.
        return this with { Visited = [Normalize(self.FolderPath)], Delegated = null };
    }

    /// <summary>
    /// True when the chain is still under the cap and the next <see cref="Advance"/> call would
    /// produce a still-valid chain. Used by the cascade dispatcher to fail-fast at the gate.
    /// </summary>
    public bool CanGrow => Depth < MaxDepth;

    /// <summary>
    /// What a new pipeline event starts its life with, from where it came from.
    ///
    /// Anything but a cascade starts with <see cref="Empty"/>. A cascade continues on its
    /// <b>age</b>: one that has gone longer than <see cref="LineageTtl"/> since its start is treated
    /// as a new unit of work and starts again at <see cref="Empty"/>. Otherwise the depth, root and
    /// start (now, when missing) are carried over with an empty <see cref="Visited"/>.
    /// </summary>
    public static DelegationChain ResolveIncoming(
        PipelineEventOriginKind kind,
        int depth,
        string? rootAgentId,
        DateTimeOffset? chainStartedAtUtc,
        DateTimeOffset now)
    {
        // Non-cascade origins drop the incoming depth, root and start entirely.
        if (kind != PipelineEventOriginKind.Cascade) return Empty;

        // A missing start counts as now, which makes the age zero. The returned chain is stamped
        // with now, so later hops age from this point.
        var started = chainStartedAtUtc ?? now;
        // The comparison is strictly greater: an age of exactly 10 minutes still continues, while
        // 10 minutes and 1 second resets.
        if (now - started > LineageTtl) return Empty;

        // Visited starts empty, so ContainsTarget is false for every folder on this chain. Depth
        // and root carry over, so the cap spans events.
        return new DelegationChain(
            depth,
            Array.Empty<string>(),
            rootAgentId,
            started);
    }

    /// <summary>Normalizes a folder path — <c>Path.GetFullPath</c> + trailing-separator trim — so the
    /// same folder reached via different surface forms (trailing slash, relative path) collapses to
    /// one <c>Visited</c> entry. Empty/whitespace path returns <see cref="string.Empty"/>.</summary>
    static string Normalize(string folderPath)
    {
        // Returns before GetFullPath, which throws on an empty path.
        if (string.IsNullOrWhiteSpace(folderPath)) return string.Empty;
        // Relative paths resolve against the process's current directory. With current directory
        // /home/u, "projects/" becomes "/home/u/projects".
        return Path.GetFullPath(folderPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }
}
