using DalraDex.Mcp.WorkingAgent.CompiledRules;
using DalraDex.Mcp.WorkingAgent.Pipeline;

namespace DalraDex.Mcp.WorkingAgent;

public static class RuleLineage
{
    /// <summary>The key one rule is filed under: agent, then ruleId.</summary>
    public static string Key(string agentId, string ruleId) => $"{agentId}/{ruleId}";

    /// <summary>
    /// Whether this rule may treat this change as an event: it hasn't fired already anywhere
    /// upstream of this write. A change that is no cascade, or carries no lineage, gates
    /// nothing.
    /// </summary>
    public static bool MayFire(string agentId, CompiledRule rule, FileChangeInfo change)
    {
        var origin = change.OriginOrUnknown;
        // Only cascades carry lineage. Any other origin always fires.
        if (origin.Kind != PipelineEventOriginKind.Cascade) return true;
        var lineage = origin.RuleLineage;
        if (lineage is null || lineage.Count == 0) return true;
        // A cascade this agent did not commission is unrelated to it, so an unrelated
        // cascade can't suppress a live event merely by naming the same ruleId.
        if (!WorkingAgentSessionId.IsOwnedBy(origin.SessionId, agentId)) return true;
        // A rule whose own key is already in the lineage is blocked, so its outputs cannot trigger
        // it again in a loop.
        return !lineage.Contains(Key(agentId, rule.Id));
    }

    /// <summary>
    /// The plan one run commits to: the lineage each expected output will carry, and the key
    /// of every rule that has fired for the batch. Both are computed over the whole batch
    /// before the run starts.
    /// </summary>
    public static LineagePlan Plan(
        string agentId, string agentFolderPath,
        IReadOnlyList<(TriggerRuleMatch Match, string Path)> expectedOutputs,
        IReadOnlyList<TriggerRuleMatch> activeMatches, IReadOnlyList<FileChangeInfo> changes)
    {
        var lineageByPath = LineageByPath(changes);

        // Fired keys are the union of every incoming lineage plus every active rule in the batch.
        var firedKeys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var lineage in lineageByPath.Values)
            firedKeys.UnionWith(lineage);
        foreach (var active in activeMatches)
            firedKeys.Add(Key(agentId, active.Rule.Id));

        var byPath = new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase);
        // Each expected output's item key, by normalised path.
        var itemPerOutput = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (match, expected) in expectedOutputs)
        {
            var item = match.Item;
            // A null or empty item is not recorded for that output.
            if (item is { Length: > 0 })
                itemPerOutput[PendingWriteRegistry.NormalizePath(expected)] = item;
            var lineage = new HashSet<string>(StringComparer.Ordinal);
            // The matched path is resolved against the agent folder and normalised, so it lines up
            // with the keys built from the changes.
            if (match.MatchedPath is { } matched
                && lineageByPath.TryGetValue(Resolve(agentFolderPath, matched), out var fromMatch))
                lineage.UnionWith(fromMatch);
            // The rule's own key, so its outputs can't fire it again.
            lineage.Add(Key(agentId, match.Rule.Id));

            var path = PendingWriteRegistry.NormalizePath(expected);
            // Two expected outputs at the same normalised path merge their lineage rather than the
            // later one overwriting the earlier.
            if (byPath.TryGetValue(path, out var existing))
                lineage.UnionWith(existing);
            byPath[path] = lineage.ToList();
        }

        return new LineagePlan(byPath, firedKeys.ToList()) { ItemPerOutput = itemPerOutput };
    }

    /// <summary>Grouped per path so one invocation can carry several matched-file origins.</summary>
    private static Dictionary<string, HashSet<string>> LineageByPath(
        IReadOnlyList<FileChangeInfo> changes)
    {
        // Paths are keyed case-insensitively, while the rule keys inside each set stay ordinal.
        var map = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var change in changes)
        {
            var origin = change.OriginOrUnknown;
            if (origin.Kind != PipelineEventOriginKind.Cascade) continue;
            if (origin.RuleLineage is not { Count: > 0 }) continue;
            Add(map, change.Path, origin.RuleLineage);
        }
        return map;
    }

    private static void Add(
        Dictionary<string, HashSet<string>> map, string path, IEnumerable<string> lineage)
    {
        var key = PendingWriteRegistry.NormalizePath(path);
        if (!map.TryGetValue(key, out var set)) map[key] = set = new(StringComparer.Ordinal);
        set.UnionWith(lineage);
    }

    private static string Resolve(string agentFolderPath, string matchedPath) =>
        PendingWriteRegistry.NormalizePath(
            Path.IsPathRooted(matchedPath) ? matchedPath : Path.Combine(agentFolderPath, matchedPath));
}
