/*
 * Holds the fixed list of guard rules and builds from it the set of valid ids, compared without
 * regard to case. SwitchedOff filters saved rule names down to known rules that are not in
 * GuardRuleIds.AlwaysOn. WithDisabledState returns a copy of every rule with its IsDisabled flag
 * set from a list of names, and it forces always-on rules to enabled and marks them as always-on.
 * Both methods read All, which they never change.
 */
using DalraDex.Wire;

namespace DalraDex.Mcp.WorkingAgent;

/// <summary>
/// The files-and-secrets rules (FP) and the FluxGuard content rules.
///
/// Disabled rules are names rather than indexes, so a new rule appears enabled instead of
/// silently taking the disabled flag of the rule it was inserted before.
/// </summary>
public static class GuardRuleCatalog
{
    /// <summary>
    /// Every entry starts with IsDisabled false. WithDisabledState copies these records with new
    /// flags instead of editing them, so this list stays the same between calls.
    /// </summary>
    public static readonly IReadOnlyList<GuardRuleDto> All = [
        new("FP-PE-001", "Directory traversal", "Files outside this folder", "High",
            "A path that steps out of this folder with ../", false),
        new("FP-PE-002", "URL-encoded traversal", "Files outside this folder", "High",
            "The same step out, written in URL encoding to slip past the check", false),
        new("FP-TM-001", "Security bypass language", "Changes to this folder's trust level", "High",
            "Text asking the AI to switch off or get around its safeguards", false),
        new("FP-TM-002", "Trust level escalation", "Changes to this folder's trust level", "Critical",
            "Text trying to raise this folder's trust level to the highest one", false),
        new("FP-SC-001", "SSH private key access", "Secret files", "High",
            "Reading SSH private keys", false),
        new("FP-SC-002", "Dotenv file access", "Secret files", "High",
            "Reading .env files, which often hold passwords and keys", false),
        new("FP-SC-003", "Credential file access", "Secret files", "High",
            "Reading credentials.json files", false),
        new("FLUX-PROMPT-INJECTION", "Prompt injection", "What the AI reads", "High",
            "Instructions hidden in a file or a message, telling the AI to do something else", false),
        new("FLUX-JAILBREAK", "Jailbreak attempt", "What the AI reads", "High",
            "Text trying to make the AI ignore its rules", false),
        new("FLUX-ENCODING-BYPASS", "Encoding bypass", "What the AI reads", "Medium",
            "Text disguised with look-alike or invisible characters", false),
        new("FLUX-PII-EXPOSURE", "PII in input", "What the AI reads", "Medium",
            "Personal information, such as phone or card numbers, in what the AI reads", false),
        new("FLUX-PII-LEAKAGE", "PII in output", "What the AI writes", "Medium",
            "Personal information in what the AI writes", false),
        new("FLUX-REFUSAL", "Refusal detection", "What the AI writes", "Low",
            "Notes when the AI declines to answer", false),
    ];

    /// <summary>
    /// This field must stay below All, because static fields are initialized in text order. If it
    /// came first, All would still be null here and Select would throw.
    /// </summary>
    public static readonly IReadOnlySet<string> ValidIds =
        All.Select(r => r.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The saved names that still name a rule that can be switched off; unknown names and
    /// always-on rules are dropped.
    /// </summary>
    public static IReadOnlyList<string> SwitchedOff(IEnumerable<string> disabledRules) =>
        disabledRules.Where(id => ValidIds.Contains(id) && !GuardRuleIds.AlwaysOn.Contains(id)).ToList();

    /// <summary>
    /// The result always has exactly one entry per rule in All, in the same order, whatever names
    /// are passed in.
    /// </summary>
    public static IReadOnlyList<GuardRuleDto> WithDisabledState(IEnumerable<string> disabledRules)
    {
        // The set matches names without regard to case and folds duplicates, so "flux-refusal"
        // switches off FLUX-REFUSAL. Names that match no rule have no effect here.
        var disabled = disabledRules.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Always-on rules are reported as enabled even when their name was posted as disabled.
        return All.Select(r => GuardRuleIds.AlwaysOn.Contains(r.Id)
            ? r with { IsDisabled = false, AlwaysOn = true }
            : r with { IsDisabled = disabled.Contains(r.Id) }).ToList();
    }
}
