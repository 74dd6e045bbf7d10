/*
 * Maps each top-level agency.json key to how a folder's value combines with its ancestors' values
 * during a settings merge. Keys come from AgentSettingsDto property names passed through the
 * compact JSON naming policy, so lookups must use serialized names. Inherit rows carry only a
 * reason, and each Ceiling row also names a clamp from CascadeClamps. A clamp gets the accumulated
 * ancestor object, the child's patch, the folder and a log that records what was cut back.
 */
using System.Collections.Immutable;
using System.Text.Json.Nodes;

namespace DalraDex.Mcp.WorkingAgent;

/// <summary>
/// Cascade semantics per top-level <c>agency.json</c> key.
///
/// <para><b>Property names are the compact-configured JSON names, not the
/// CLR names.</b> The compact naming policy turns e.g. <c>GuardRules</c> into
/// <c>guard_rules</c>, so a dictionary keyed by "GuardRules" would never match
/// the keys a merge compares. Compute names with
/// <see cref="AgentSettingsCascade.Name"/>.</para>
/// </summary>
public static class AgentSettingsCascade
{
    /// <summary>
    /// The null-forgiving operator means a Compact options object without a naming policy throws
    /// here instead of yielding CLR-cased keys; with the policy, "GuardRules" becomes
    /// "guard_rules".
    /// </summary>
    public static string Name(string clrPropertyName) =>
        AgentSettingsJson.Compact.PropertyNamingPolicy!.ConvertName(clrPropertyName);

    /// <summary>
    /// Ordinal comparison makes lookups case-sensitive, so only exact serialized names match. Every
    /// row calls Name during static initialization, so the naming policy must be ready when this
    /// class is first used.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, Rule> Rules = new Dictionary<string, Rule>(StringComparer.Ordinal)
    {
        [Name(nameof(AgentSettingsDto.Version))] = new(Kind.Inherit, "A schema marker, not a permission. The nearest file's value describes that file."),
        [Name(nameof(AgentSettingsDto.Watch))] = new(Kind.Inherit, "Which files to watch, how deep, how long to debounce — a preference about noise, and a child that watches more of its own folder grants itself nothing."),
        [Name(nameof(AgentSettingsDto.Trust))] = new(Kind.Ceiling, "The tier decides what the agent may do without asking. HD-4: a child under a Sandbox parent must not run as Full Auto because its own file says so.", CascadeClamps.Trust),
        [Name(nameof(AgentSettingsDto.Rag))] = new(Kind.Inherit, "Retrieval scope and parent-inclusion. Reads within a boundary the write/permission layers already enforce; widening it grants no capability."),
        [Name(nameof(AgentSettingsDto.Schedules))] = new(Kind.Inherit, "Each folder's own cron entries. A child's schedules are its own work, not a loosening of the parent's — what those runs may DO is governed by trust, which is a ceiling."),
        [Name(nameof(AgentSettingsDto.PluginAllowList))] = new(Kind.Ceiling, "Which plugins the agent can call. Measured cycle-1287: as an Inherit key a child widened past its parent while the same file's trust was clamped — the inconsistency this table exists to prevent. Null semantics are the INVERSE of guard_rules: absent means no restriction, so an ancestor that declares nothing sets no ceiling; an empty list blocks all.", CascadeClamps.PluginAllowList),
        [Name(nameof(AgentSettingsDto.SkillAllowList))] = new(Kind.Ceiling, "Which Agent Skills the agent can use (SKILLS-1). Same meaning and null semantics as plugin_allow_list: a skill extends what the agent is told to do, so a child must not re-enable one its parent left out; absent = no restriction, an empty list blocks all.", CascadeClamps.SkillAllowList),
        [Name(nameof(AgentSettingsDto.GuardRules))] = new(Kind.Ceiling, "Which guard rules are switched off. A child may only disable what its parent already disabled. Absent on the ancestor means the empty set — nothing may be disabled — which is the opposite of plugin_allow_list and the reason both rules are written down.", CascadeClamps.GuardRules),
        [Name(nameof(AgentSettingsDto.TriggerToolScope))] = new(Kind.Ceiling, "Narrows what every trigger turn may do (`none` / `read-only`; absent = unrestricted). A folder marked read-only by an ancestor is a promise that nothing under it writes, runs or sends — so a descendant cannot take it back. Measured cycle-1297: before this row it could, including by writing an explicit null.", CascadeClamps.TriggerToolScope),
        [Name(nameof(AgentSettingsDto.SelfHealing))] = new(Kind.Inherit, "Stuck-execution thresholds and error-recovery cooldowns. Operational timings; a child that changes them gains no permission."),
    };

    /// <summary>
    /// Why holds the reasoning text; Clamp defaults to null, which is how every Inherit row is
    /// declared.
    /// </summary>
    public sealed record Rule(Kind Kind, string Why, CascadeClamp? Clamp = null);

    /// <summary>
    /// Inherit lets the nearest file's value stand, while Ceiling lets a descendant only narrow
    /// what its ancestors allowed.
    /// </summary>
    public enum Kind { Inherit, Ceiling }

    /// <summary>
    /// A clamp returns nothing, so any effect it has must come through the objects it receives and
    /// the log calls it makes.
    /// </summary>
    public delegate void CascadeClamp(JsonObject accumulated, JsonObject patch, string folder, ICascadeClampLog log);

    /// <summary>
    /// There is one callback per kind of clamp. Both allow lists share AllowListClamped and are
    /// told apart by its key argument.
    /// </summary>
    public interface ICascadeClampLog
    {
        void TrustClamped(string folder, string childLevel, string parentLevel);
        void GuardRulesClamped(string folder, string removedRuleIds);
        void AllowListClamped(string key, string folder, string removedNames);
        void TriggerToolScopeClamped(string folder, string childScope, string parentScope);
    }
}
