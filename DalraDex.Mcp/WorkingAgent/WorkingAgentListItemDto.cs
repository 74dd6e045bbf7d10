using System;
using System.Collections.Generic;
using System.Linq;

namespace DalraDex.Mcp.WorkingAgent;

/// <summary>
/// Wire DTO for the <c>dalradex://agents</c> resource's <c>agents[]</c> array.
/// Mirrors the design-doc shape at
/// <c>.dalradex/design/012-working-agents.md</c>.
/// </summary>
/// <remarks>
/// <para>
/// Field naming is snake_case at the wire (matches the rest of the
/// sidecar's JSON contract).
/// <see cref="TotalRuns"/> is serialised as <c>total_runs</c> and
/// <see cref="LastTriggeredAt"/> as <c>last_triggered_at</c>.
/// </para>
/// <para>
/// <see cref="DisabledGuardRulesCount"/> carries the summary —
/// total <c>enabled: false</c> entries across this agent's
/// <c>.dalradex.d/settings.json &gt; intentGuardRules</c>. The
/// Settings UI's per-row badge consumes this summary; the full
/// <c>dalradex://skills</c> per-rule breakdown is served by
/// <c>dalradex_activate_agent</c> when a specific agent's instructions
/// are loaded.
/// </para>
/// <para>
/// Defaults on <see cref="DisabledGuardRulesCount"/> /
/// <see cref="FolderMissing"/> / <see cref="HasInstructions"/> exist so
/// existing call sites that pre-date these additions remain valid
/// without modification. Production code paths that compute these values
/// pass them explicitly via the list resource's per-row scan
/// (<see cref="GuardRuleLoader.CountDisabledRules"/>) and the watcher's
/// live state.
/// </para>
/// </remarks>
public sealed record WorkingAgentListItemDto(
    string Id,
    string FolderPath,
    string DisplayName,
    WorkingAgentStatus Status,
    DateTimeOffset CreatedAt,
    DateTimeOffset? LastTriggeredAt,
    int TotalRuns,
    string SessionId,
    string TrustLevel,
    IReadOnlyList<string> PluginAllowList,
    int DisabledGuardRulesCount = 0,
    bool FolderMissing = false,
    bool HasInstructions = true,
    IReadOnlyList<string>? UnwritableRuleOutputs = null,
    AgentSettingsErrorDto? SettingsError = null,
    IReadOnlyList<string>? SkillAllowList = null);

/// <summary>
/// Sub-object disclosed on the list / state-changed shapes when a
/// working agent's <c>SettingsPath</c> exists but is malformed.
/// The user cannot
/// otherwise see WHY
/// their agent's settings are being ignored: the dispatcher reverts to
/// defaults (read path) and the settings command fails with
/// <c>settings_unreadable</c> (write path) without per-agent disclosure.
/// Both code paths share the same parser
/// (<see cref="DotDalraDexSettings.TryLoadSettings"/>); this record is
/// the wire-side projection of the parser's typed failure variants.
/// </summary>
/// <remarks>
/// <para>
/// <b>Wire shape.</b> The outer error envelope code is the static
/// <c>"settings_unreadable"</c> literal — the design's wire
/// contract. The <see cref="Code"/> computed property projects that
/// same literal at the sub-object level so consumers can switch-case on
/// one field across both surfaces (`WorkingAgentStateChangedEventArgs`
/// here, and any future per-agent error projection).
/// </para>
/// <para>
/// <b>Additive — not a breaking wire change.</b> Older clients
/// ignore the field gracefully — it is a sub-object on the per-item
/// DTO, not a top-level field.
/// </para>
/// <para>
/// <b>Bulk-read path only.</b> This disclosure is reachable ONLY from
/// call sites that build a working agent entry with a non-null
/// <c>parseException</c>. The interactive write path
/// (<c>DotDalraDexSettings.SaveSettings</c>) throws
/// <c>McpException("settings_unreadable: …")</c>; that wire contract is
/// unchanged by the projection.
/// </para>
/// </remarks>
public sealed record AgentSettingsErrorDto(
    string SettingsPath,
    string Kind,
    string Message)
{
    /// <summary>
    /// Projects the static <c>settings_unreadable</c> code (the
    /// wire-name). Stable across reads — the underlying
    /// <see cref="Kind"/> distinguishes <c>"io"</c> from <c>"malformed"</c>.
    /// </summary>
    public string Code => "settings_unreadable";
}

/// <summary>
/// Response DTO for <c>dalradex_activate_agent</c>. The
/// <see cref="RootAgentsMdCollision"/> flag is set by the tool when the
/// workspace's root <c>AGENTS.md</c> would shadow the agent's own
/// instructions.
/// </summary>
public sealed record ActivateAgentResponseDto(
    string Id,
    string FolderPath,
    string DisplayName,
    WorkingAgentStatus Status,
    DateTimeOffset CreatedAt,
    DateTimeOffset? LastTriggeredAt,
    int TotalRuns,
    string SessionId,
    bool RootAgentsMdCollision)
{
    /// <summary>
    /// Projects a registry entry into the response shape. Caller
    /// computes the root-collision check via filesystem probe and
    /// supplies it explicitly — the entry record itself doesn't carry
    /// runtime-observable workspace state.
    /// </summary>
    public static ActivateAgentResponseDto From(
        WorkingAgentEntry agent, bool rootAgentsMdCollision)
        => new(
            Id: agent.Id,
            FolderPath: agent.FolderPath,
            DisplayName: agent.DisplayName,
            Status: agent.Status,
            CreatedAt: agent.CreatedAt,
            LastTriggeredAt: agent.LastTriggeredAt,
            TotalRuns: agent.TotalRuns,
            SessionId: agent.SessionId,
            RootAgentsMdCollision: rootAgentsMdCollision);
}
