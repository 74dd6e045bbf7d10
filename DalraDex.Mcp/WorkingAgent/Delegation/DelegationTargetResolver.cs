using DalraDex.Mcp.WorkingAgent.CompiledRules;

namespace DalraDex.Mcp.WorkingAgent.Delegation;

/// <summary>
/// Resolves an optional <see cref="TriggerRule.TargetFolder"/> (a delegation target, as declared by
/// the <c>(@execution.delegate {filer target:"..."})</c> DSL key) to an absolute path AND partitions
/// a list of rule matches into local-execution matches vs. delegation-target matches.
/// </summary>
/// <remarks>
/// <para>
/// Rules like
/// <c>@trigger @draft {run:"collab" execute:"create" (@execution.delegate {filer target:"A pm/status.md"})}</c>
/// deliver to A's agent-loop without ALSO running the local agent on its own — the local folder
/// becomes a pure dispatcher and A's agent is the sole producer.
/// </para>
/// <para>
/// Rules whose <see cref="TriggerRule.TargetFolder"/> is set are kept out of the local matches, so
/// the local handler sees only the rules it should run itself.
/// </para>
/// </remarks>
public static class DelegationTargetResolver
{
    /// <summary>Resolves <paramref name="targetFolder"/> to an absolute path.
    /// An absolute <paramref name="targetFolder"/> passes through unchanged (after
    /// <see cref="Path.GetFullPath(string)"/> normalization). A relative one is resolved
    /// against <paramref name="parentFolder"/>. Trailing separators are trimmed from the
    /// result so <see cref="Partition"/> and <see cref="DelegationChain"/>'s
    /// <see cref="string.Equals(string, string, StringComparison)"/> checks (which use
    /// <c>StringComparison.OrdinalIgnoreCase</c>) work without a separate normalization pass.</summary>
    public static string Resolve(string parentFolder, string targetFolder)
    {
        // Both paths must be non-blank. Null throws ArgumentNullException; empty or whitespace
        // throws ArgumentException.
        ArgumentException.ThrowIfNullOrWhiteSpace(parentFolder);
        ArgumentException.ThrowIfNullOrWhiteSpace(targetFolder);
        // A rooted target ignores parentFolder. With parent "/data/inbox", "pm/status.md" becomes
        // "/data/inbox/pm/status.md" and "../out" becomes "/data/out" after GetFullPath.
        var joined = Path.IsPathRooted(targetFolder) ? targetFolder : Path.Combine(parentFolder, targetFolder);
        // This is the same trim as DelegationChain.Normalize, so resolved targets compare equal to
        // Visited entries.
        return Path.GetFullPath(joined).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }

    /// <summary>
    /// Partitions <paramref name="matches"/> into <c>(localMatches, delegationEdges)</c> based on
    /// <see cref="TriggerRule.TargetFolder"/>:
    /// rules with no target become local-execution matches; rules with a target become
    /// <c>(match, resolvedTargetFolder)</c> edges for the cross-fire dispatcher to consume.
    /// Resolution uses <see cref="Resolve(string, string)"/> with <paramref name="parentFolder"/>.
    ///
    /// <para>Order is preserved on both lists. <b>Callers downstream must not regroup edges by
    /// target folder</b> — that would keep only one edge per target.</para></summary>
    public static DelegationPartition Partition(string parentFolder, IReadOnlyList<TriggerRuleMatch> matches)
    {
        var partition = new DelegationPartition();
        foreach (var match in matches)
        {
            var raw = match.Rule.TargetFolder;
            // A blank or whitespace target counts as local, so such a rule never reaches Resolve,
            // which would throw on it.
            if (string.IsNullOrWhiteSpace(raw))
            {
                partition.LocalMatches.Add(match);
                continue;
            }
            // parentFolder is only validated here. An all-local list never checks it, while a
            // blank one throws at the first delegating match and no partition is returned.
            var resolved = Resolve(parentFolder, raw);
            // Each delegating match gets its own edge, even when several matches resolve to the
            // same folder.
            partition.DelegationEdges.Add(new DelegationEdge(match, resolved));
        }
        return partition;
    }
}

/// <summary>Result of <see cref="DelegationTargetResolver.Partition"/>: rules partitioned into
/// the two distinct execution paths.</summary>
public sealed class DelegationPartition
{
    /// <summary>Rule matches with no <see cref="TriggerRule.TargetFolder"/> — the normal
    /// local-execution path. Order preserved from input.</summary>
    public List<TriggerRuleMatch> LocalMatches { get; } = new();

    /// <summary>Rule matches WITH a <see cref="TriggerRule.TargetFolder"/> — the cross-fire
    /// delegation path. Each entry pairs the match with its resolved absolute target folder.
    /// Order preserved from input.</summary>
    public List<DelegationEdge> DelegationEdges { get; } = new();
}

/// <param name="Match">Rule match consumed by the delegation dispatcher.</param>
/// <param name="ResolvedTargetFolder">Normalized receiving folder.</param>
public sealed record DelegationEdge(TriggerRuleMatch Match, string ResolvedTargetFolder);
