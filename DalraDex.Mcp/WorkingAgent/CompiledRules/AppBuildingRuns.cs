using DalraDex.Rag.Services;

namespace DalraDex.Mcp.WorkingAgent.CompiledRules;

/// <summary>
/// Recognizes the one work order that builds a folder a person can OPEN.
/// </summary>
/// <remarks>
/// Building an app is a chain of hard tool calls that the standard agent
/// role does not carry through, so a turn whose matched rules name the
/// app-building work order among their capability refs runs on its own
/// model role.
/// </remarks>
internal static class AppBuildingRuns
{
    /// <summary>The capability ref that names the app-building work order.</summary>
    internal const string Skill = "build-a-folder-app";

    /// <summary>
    /// The role a turn with these matches needs: the app-building role when
    /// one of them is the one work order that builds a folder a person can
    /// open, otherwise <see cref="ModelRole.Agent"/>.
    /// </summary>
    internal static ModelRole RoleFor(IEnumerable<TriggerRuleMatch> matches)
    {
        // A single matching rule that names the work order, compared case-insensitively, is enough
        // to switch to App. No matches, or an empty list, gives Agent.
        return !matches.Any(m => m.Rule.CapabilityRefs.Contains(Skill, StringComparer.OrdinalIgnoreCase))
            ? ModelRole.Agent
            : ModelRole.App;
    }
}
