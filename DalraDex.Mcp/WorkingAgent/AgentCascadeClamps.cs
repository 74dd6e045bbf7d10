using System.Text.Json.Nodes;
using DalraDex.Mcp.WorkingAgent.AgentTree;

namespace DalraDex.Mcp.WorkingAgent;

/// <summary>
/// The folder-level settings cascade's "only tighten" — clamps a PATCH against the REALIZED chain
/// accumulated so far (ancestor defaults, the root, the still-clamped ancestor files).
/// </summary>
internal static class CascadeClamps
{
    /// <summary>Trust bound: a subfolder's trust.level must keep the effective trust
    /// level no greater than the ancestor chain's. An elevating value is dropped.</summary>
    public static void Trust(
        JsonObject accumulated, JsonObject patch, string folder, AgentSettingsCascade.ICascadeClampLog? log)
    {
        var upperLevel = (accumulated["trust"] as JsonObject)?["level"]?.GetValue<string>();
        // When the ancestors raised trust above the default level, an explicit null (the whole
        // trust object or just trust.level) is dropped as well.
        if (upperLevel is not null && TrustLevelRanker.IsElevation(upperLevel, new TrustSettings().Level))
        {
            if (DeclaresNull(patch, "trust")) // top-level `trust: null`
            {
                log?.TrustClamped(folder, "null", upperLevel);
                patch.Remove("trust");
                return;
            }
            // nested `trust.level: null`
            if (patch["trust"] is JsonObject nestedTrustU &&
                DeclaresNull(nestedTrustU, "level"))
            {
                log?.TrustClamped(folder, "null", upperLevel);
                nestedTrustU.Remove("level");
                // An emptied trust object is removed so the patch does not carry {}.
                if (nestedTrustU.Count == 0) patch.Remove("trust");
                return;
            }
        }

        // trust is an object; clamp only its level sub-key. Other sub-keys pass through.
        if (patch["trust"] is not JsonObject trust) return;
        // An absent or JSON-null level ends here, so a null level passes when the guard above did
        // not fire. Other trust sub-keys are never touched.
        if (trust["level"] is not { } levelNode) return;
        // Throws if level holds a non-string value.
        string value = levelNode.GetValue<string>();
        if (!TrustLevelRanker.IsElevation(upperLevel, value))
        {
            return;
        }

        // upperLevel can be null here, when no ancestor set a level; it is logged as "".
        log?.TrustClamped(folder, value, upperLevel ?? "");
        trust.Remove("level");
        if (trust.Count == 0) patch.Remove("trust");
    }

    /// <summary>Guard-rules bound: disabling a rule at a subfolder removes its checks for
    /// every file beneath, so a subfolder may only disable rules the ancestor chain has already
    /// disabled. A disable the ancestors left enabled is dropped; rules already disabled pass.</summary>
    public static void GuardRules(
        JsonObject accumulated, JsonObject patch, string folder, AgentSettingsCascade.ICascadeClampLog? log)
    {
        if (patch["guard_rules"] is not JsonObject guardRules) return;
        if (guardRules["disabled_rules"] is not JsonArray disabled) return;

        // With no ancestor list, the set is empty, so every requested disable is dropped.
        var parentDisabled = (accumulated["guard_rules"] as JsonObject)
            ?["disabled_rules"] is JsonArray parentArray
            ? parentArray
                .Select(n => n?.GetValue<string>() ?? "")
                .ToHashSet(StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Null entries become "" and are kept only if the ancestors also list "".
        var requested = disabled.Select(n => n?.GetValue<string>() ?? "").ToList();
        // Matching ignores case, and kept entries keep the patch's spelling. Example: ancestors
        // ["R1"], patch ["r1","R2"] gives kept ["r1"], and "R2" is logged.
        var kept = requested.Where(id => parentDisabled.Contains(id)).ToList();
        if (kept.Count == requested.Count) return;

        log?.GuardRulesClamped(folder, string.Join(", ", requested.Except(kept, StringComparer.OrdinalIgnoreCase)));
        // Only disabled_rules is replaced; other guard_rules keys stay.
        guardRules["disabled_rules"] = new JsonArray(kept.Select(id =>
            (JsonNode?)JsonValue.Create(id)).ToArray());
        if (guardRules.Count == 0) patch.Remove("guard_rules");
    }

    /// <summary>Allow-list bound: a subfolder's allow-list is intersected with the ancestor
    /// chain's list; entries the ancestors do not allow are dropped.</summary>
    public static void PluginAllowList(
        JsonObject accumulated, JsonObject patch, string folder, AgentSettingsCascade.ICascadeClampLog? log)
    {
        AllowListCeiling("plugin_allow_list", accumulated, patch, folder, log);
    }

    public static void SkillAllowList(
        JsonObject accumulated, JsonObject patch, string folder, AgentSettingsCascade.ICascadeClampLog? log)
    {
        AllowListCeiling("skill_allow_list", accumulated, patch, folder, log);
    }

    private static void AllowListCeiling(
        string key, JsonObject accumulated, JsonObject patch, string folder, AgentSettingsCascade.ICascadeClampLog? log)
    {
        // No ancestor list means nothing to bound; a patch value that is not a list (including
        // null) passes through unchanged.
        if (accumulated[key] is not JsonArray parent) return;
        if (patch[key] is not JsonArray proposed) return;

        var parentSet = parent
            .Select(n => n?.GetValue<string>() ?? "")
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var list = proposed.Select(n => n?.GetValue<string>() ?? "").ToList();
        // Example: ancestors ["a","B"], patch ["b","c"] gives ["b"]. If nothing matches, the patch
        // ends up with an empty list, not the ancestors' list.
        var kept = list.Where(parentSet.Contains).ToList();
        if (kept.Count == list.Count) return;

        log?.AllowListClamped(key, folder, string.Join(", ", list.Except(kept, StringComparer.OrdinalIgnoreCase)));
        patch[key] = new JsonArray(kept.Select(n => (JsonNode?)JsonValue.Create(n)).ToArray());
    }

    /// <summary>
    /// Ranks a trigger tool scope: "none" (0, tightest) &lt; "read-only"/"readonly" (1) &lt;
    /// anything else, including absent and unknown values (2, most permissive).
    /// </summary>
    private static int ScopeRank(string? scope)
    {
        switch (scope?.ToLowerInvariant())
        {
            case "none":
                return 0;
            case "read-only":
            case "readonly":
                return 1;
            default:
                return 2;
        }
    }

    /// <summary>
    /// Trigger-tool-scope clamp: a child folder may not raise trigger_tool_scope above the
    /// value accumulated from its ancestors. An elevating patch value is removed; an equal or
    /// lower value passes through, and an absent key still inherits.
    /// An explicit null ranks like an absent value (most permissive).
    /// </summary>
    public static void TriggerToolScope(
        JsonObject accumulated, JsonObject patch, string folder, AgentSettingsCascade.ICascadeClampLog? log)
    {
        var acc = accumulated["trigger_tool_scope"]?.GetValue<string>();
        var accumulatedRank = ScopeRank(acc);

        // Nothing can elevate past the most permissive rank.
        if (accumulatedRank == 2) return;

        if (!patch.TryGetPropertyValue("trigger_tool_scope", out var node)) return;

        // Explicit null ranks 2, so it is clamped whenever the ancestors are tighter. A non-string
        // value throws.
        var proposed = IsExplicitNull(node) ? null : node!.GetValue<string>();
        var proposedRank = ScopeRank(proposed);
        // Example: ancestors "readonly" (1). A patch of "none" (0) passes; "write" or null (2) is
        // removed.
        if (proposedRank <= accumulatedRank) return; // not elevating — nothing to clamp

        log?.TriggerToolScopeClamped(folder, proposed ?? "null", acc);
        patch.Remove("trigger_tool_scope");
    }

    /// <summary>
    /// True when the patch has a <paramref name="patchKey"/> property whose value is JSON null.
    /// </summary>
    private static bool DeclaresNull(JsonObject patch, string patchKey)
    {
        return patch.TryGetPropertyValue(patchKey, out var node) && IsExplicitNull(node);
    }

    private static bool IsExplicitNull(JsonNode? node)
    {
        // A JSON null property reads back as a null JsonNode, so null here means the literal null.
        if (node is null) return true;
        return node is JsonValue jv && jv.GetValueKind() == System.Text.Json.JsonValueKind.Null;
    }
}
