using DalraDex.Agent.Config;
using IronHive.Agent.Skills;

namespace DalraDex.Cli.Infrastructure;

/// <summary>The skills a spawn may use: those under the roots the host handed down (<c>FILER_SKILL_ROOTS</c>), narrowed to <c>FILER_SKILLS_ENABLED</c> when set.</summary>
public static class FilerSkills
{
    /// <summary>The loader, or null when there are no roots, or for a small model (its context has no room for a catalogue).</summary>
    public static SkillsLoader? Create(AgentSpawnEnvironment env, bool isSmallModel)
    {
        if (isSmallModel || string.IsNullOrWhiteSpace(env.SkillRoots))
            return null;
        // Roots are split on the platform path separator; blank and whitespace-only entries are
        // dropped, so a list of only separators gives no roots.
        var roots = env.SkillRoots.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var enabled = string.IsNullOrWhiteSpace(env.SkillsEnabled)
            ? null
            : env.SkillsEnabled.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var loader = new SkillsLoader(new SkillsConfig { Roots = roots, UnknownFields = UnknownFieldPolicy.Tolerant },
            enabled is null ? null : skill => enabled.Contains(skill.Name));
        // A filter that matches nothing counts the same as having no roots.
        return loader.Skills.Count == 0 ? null : loader;
    }
}
