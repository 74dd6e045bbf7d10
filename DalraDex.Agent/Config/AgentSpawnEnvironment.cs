using DalraDex.Wire;

namespace DalraDex.Agent.Config;

/// <summary>
/// The FILER_* environment a sub-agent is spawned with, captured once in its own composition root.
///
/// Every property is null when its variable is unset, which is what an agent launched by hand looks
/// like and must keep meaning "fall back to the defaults".
/// </summary>
public sealed record AgentSpawnEnvironment(
    string? AgentPath = null,
    string? WorkingPath = null,
    string? AgentsContext = null,
    string? TrustLevel = null,
    string? TrustAutoActions = null,
    string? TrustConfirmActions = null,
    string? HostUrl = null,
    string? SkillRoots = null,
    string? SkillsEnabled = null,
    string? PinnedTools = null,
    RunWriteScopeFile? WriteScope = null,
    string? AllowedCommands = null)
{
    /// <summary>The agent path handed down by the parent. Unset when the agent was launched bare.</summary>
    public string? AgentPath { get; init; } = AgentPath;

    /// <summary>Workspace root and the default working directory.</summary>
    public string? WorkingPath { get; init; } = WorkingPath;

    /// <summary>The agents context the parent handed down for this agent, or null.</summary>
    public string? AgentsContext { get; init; } = AgentsContext;

    /// <summary>The trust level the parent handed down for this agent.</summary>
    public string? TrustLevel { get; init; } = TrustLevel;

    /// <summary>Actions allowed at <see cref="TrustLevel"/> without confirmation.</summary>
    public string? TrustAutoActions { get; init; } = TrustAutoActions;

    /// <summary>Actions allowed at <see cref="TrustLevel"/> once the user confirms.</summary>
    public string? TrustConfirmActions { get; init; } = TrustConfirmActions;

    /// <summary>The host URL handed down by the parent.</summary>
    public string? HostUrl { get; init; } = HostUrl;

    /// <summary>Roots searched when resolving a skill, encoded into one variable.</summary>
    public string? SkillRoots { get; init; } = SkillRoots;

    /// <summary>Which skills are enabled, encoded into one variable.</summary>
    public string? SkillsEnabled { get; init; } = SkillsEnabled;

    /// <summary>Catalogue entries pinned into this agent's callable toolset, separated by ','.</summary>
    public string? PinnedTools { get; init; } = PinnedTools;

    /// <summary>
    /// The write scope for this run, read from the file <c>FILER_RUN_WRITE_SCOPE</c> points at.
    /// It is the one source of <see cref="ForeignWritePathList"/>, <see cref="WriteOnlyPathList"/>,
    /// <see cref="ItemPathList"/> and <see cref="HandOffTargetList"/>. Null when the variable is unset.
    /// </summary>
    public RunWriteScopeFile? WriteScope { get; init; } = WriteScope;

    /// <summary>
    /// Leaf command allowlist, encoded as one variable and passed through whole.
    /// </summary>
    public string? AllowedCommands { get; init; } = AllowedCommands;

    /// <summary>Whether a trust context was handed down at all.</summary>
    public bool HasTrustContext => TrustAutoActions != null || TrustConfirmActions != null;

    /// <summary>
    /// Reads the environment as it stood when this process started.
    /// </summary>
    public static AgentSpawnEnvironment FromProcess() => new(
        AgentPath: Read("FILER_AGENT_PATH"),
        WorkingPath: Read("FILER_WORKING_PATH"),
        AgentsContext: Read("FILER_AGENTS_CONTEXT"),
        TrustLevel: Read("FILER_TRUST_LEVEL"),
        TrustAutoActions: Read("FILER_TRUST_AUTO_ACTIONS"),
        TrustConfirmActions: Read("FILER_TRUST_CONFIRM_ACTIONS"),
        HostUrl: Read("FILER_HOST_URL"),
        SkillRoots: Read("FILER_SKILL_ROOTS"),
        SkillsEnabled: Read("FILER_SKILLS_ENABLED"),
        PinnedTools: Read("FILER_PINNED_TOOLS"),
        WriteScope: ReadWriteScope(Read("FILER_RUN_WRITE_SCOPE")),
        AllowedCommands: Read("FILER_ALLOWED_COMMANDS"));

    /// <summary>
    /// Reads the write-scope file at <paramref name="path"/>. Null when no path is given.
    /// </summary>
    public static RunWriteScopeFile? ReadWriteScope(string? path) =>
        string.IsNullOrWhiteSpace(path) ? null : RunWriteScopeFile.Read(path);

    /// <summary>
    /// Decoded again on every read. An escaped comma stays inside its item, so "a,b%2Cc" gives
    /// ["a", "b,c"].
    /// </summary>
    public IReadOnlyList<string> PinnedToolNames => Decode(PinnedTools);
    /// <summary>
    /// These lists are empty, never null, when no scope file was given, so callers can enumerate
    /// them without checks.
    /// </summary>
    public IReadOnlyList<string> ForeignWritePathList => WriteScope?.Foreign ?? [];
    public IReadOnlyList<string> WriteOnlyPathList => WriteScope?.Only ?? [];
    public IReadOnlyList<string> ItemPathList => WriteScope?.Items ?? [];
    public IReadOnlyList<RunHandOffTarget> HandOffTargetList => WriteScope?.HandOffs ?? [];

    /// <summary>
    /// Decodes a comma separated value list, unescaping each item and dropping blank ones.
    /// </summary>
    private static string[] Decode(string? encoded)
    {
        if (string.IsNullOrWhiteSpace(encoded))
        {
            return [];
        }

        // Splitting happens before unescaping, so only literal commas separate items. Runs like
        // ",," are dropped by RemoveEmptyEntries. The blank check runs after unescaping, so an
        // item that decodes to whitespace only, such as "%20", is dropped as well.
        return encoded
            .Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(Uri.UnescapeDataString)
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .ToArray();
    }

    private static string? Read(string name)
    {
        var value = Environment.GetEnvironmentVariable(name);
        // A variable that is set but empty or whitespace counts as unset. This keeps such an agent
        // on the defaults, the same as a hand-launched one.
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }
}
