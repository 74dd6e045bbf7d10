// A small replacement of the IronHive package, which no registry here serves.
using Microsoft.Extensions.AI;

namespace IronHive.Agent.Skills;

public enum UnknownFieldPolicy
{
    Strict,
    Tolerant,
    Ignore,
}

public sealed class SkillsConfig
{
    public IReadOnlyList<string> Roots { get; set; } = [];
    public UnknownFieldPolicy UnknownFields { get; set; } = UnknownFieldPolicy.Tolerant;
}

public enum SkillDiagnosticCode
{
    MissingFrontmatter,
    MissingName,
    MissingDescription,
    UnknownField,
    RootNotFound,
    Unreadable,
}

public enum SkillDiagnosticSeverity
{
    Warning,
    Error,
}

public sealed record SkillDiagnostic(SkillDiagnosticCode Code, SkillDiagnosticSeverity Severity, string Path, string Message);

/// <summary>A skill: a folder with a SKILL.md whose front matter names and describes it.</summary>
public sealed record Skill(string Name, string Description, string Root, string Directory, string? License, string? Compatibility, string Body);

public sealed record SkillDiscoveryResult(IReadOnlyList<Skill> Skills, IReadOnlyList<SkillDiagnostic> Diagnostics);

public static class SkillDiscovery
{
    private static readonly HashSet<string> KnownFields = new(StringComparer.OrdinalIgnoreCase)
        { "name", "description", "license", "compatibility", "metadata", "allowed-tools" };

    /// <summary>Each root's child folders holding a SKILL.md.</summary>
    public static SkillDiscoveryResult Discover(SkillsConfig config)
    {
        var skills = new List<Skill>();
        var diagnostics = new List<SkillDiagnostic>();
        foreach (var root in config.Roots)
        {
            if (!System.IO.Directory.Exists(root))
            {
                diagnostics.Add(new(SkillDiagnosticCode.RootNotFound, SkillDiagnosticSeverity.Warning, root, "The skill root does not exist."));
                continue;
            }
            foreach (var dir in System.IO.Directory.EnumerateDirectories(root).Order(StringComparer.Ordinal))
            {
                var file = Path.Combine(dir, "SKILL.md");
                if (!File.Exists(file))
                    continue;
                string text;
                try { text = File.ReadAllText(file); }
                catch (IOException ex)
                {
                    diagnostics.Add(new(SkillDiagnosticCode.Unreadable, SkillDiagnosticSeverity.Error, file, ex.Message));
                    continue;
                }
                if (Read(text, file, config.UnknownFields, diagnostics) is { } fields)
                {
                    skills.Add(new Skill(fields.Fields["name"], fields.Fields["description"], root, dir,
                        fields.Fields.GetValueOrDefault("license"), fields.Fields.GetValueOrDefault("compatibility"), fields.Body));
                }
            }
        }
        return new(skills, diagnostics);
    }

    private static (Dictionary<string, string> Fields, string Body)? Read(string text, string file, UnknownFieldPolicy policy, List<SkillDiagnostic> diagnostics)
    {
        var lines = text.Replace("\r\n", "\n").Split('\n');
        var end = lines.Length > 0 && lines[0].Trim() == "---" ? Array.FindIndex(lines, 1, l => l.Trim() == "---") : -1;
        if (end < 0)
        {
            diagnostics.Add(new(SkillDiagnosticCode.MissingFrontmatter, SkillDiagnosticSeverity.Error, file, "SKILL.md has no front matter between '---' lines."));
            return null;
        }
        var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in lines[1..end])
        {
            var colon = line.IndexOf(':');
            if (colon <= 0 || char.IsWhiteSpace(line[0]))
                continue;
            var key = line[..colon].Trim();
            fields[key] = line[(colon + 1)..].Trim().Trim('"', '\'');
            if (!KnownFields.Contains(key))
            {
                if (policy == UnknownFieldPolicy.Strict)
                {
                    diagnostics.Add(new(SkillDiagnosticCode.UnknownField, SkillDiagnosticSeverity.Error, file, $"Unknown field '{key}'."));
                    return null;
                }
                if (policy == UnknownFieldPolicy.Tolerant)
                    diagnostics.Add(new(SkillDiagnosticCode.UnknownField, SkillDiagnosticSeverity.Warning, file, $"Unknown field '{key}' is ignored."));
            }
        }
        foreach (var (required, code) in new[] { ("name", SkillDiagnosticCode.MissingName), ("description", SkillDiagnosticCode.MissingDescription) })
        {
            if (string.IsNullOrEmpty(fields.GetValueOrDefault(required)))
            {
                diagnostics.Add(new(code, SkillDiagnosticSeverity.Error, file, $"SKILL.md has no '{required}'."));
                return null;
            }
        }
        return (fields, string.Join('\n', lines[(end + 1)..]).Trim());
    }
}

/// <summary>The skills of some roots: their list for the system prompt, and the tool that loads one.</summary>
public sealed class SkillsLoader
{
    public SkillsLoader(SkillsConfig config, Func<Skill, bool>? include = null)
    {
        Skills = SkillDiscovery.Discover(config).Skills.Where(s => include?.Invoke(s) ?? true).ToList();
        LoadTool = AIFunctionFactory.Create((string name) =>
            Skills.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)) is { } skill
                ? $"# {skill.Name}\n(folder: {skill.Directory})\n\n{skill.Body}"
                : $"No skill is named '{name}'.",
            "load_skill", "Loads the full instructions of one of the available skills by name.");
    }

    public IReadOnlyList<Skill> Skills { get; }

    public AITool LoadTool { get; }

    /// <summary>The system-prompt section that lists the skills.</summary>
    public Func<string?> Contributor => () => Skills.Count == 0
        ? null
        : "## Skills\n\nCall load_skill with a name before following one:\n" +
          string.Join('\n', Skills.Select(s => $"- {s.Name}: {s.Description}"));
}
