namespace DalraDex.Wire;

/// <summary>
/// The environment-variable vocabulary a host spawns an agent runner with.
///
/// The runner maps these names onto its own configuration (env &gt; file),
/// so the values are a wire contract both sides honour. Keeping them in one
/// place gives the host and the agent one shared definition of each name.
/// </summary>
public static class AgentSpawnEnv
{
    /// <summary>Base URL of the host (e.g. <c>http://127.0.0.1:61208</c>).</summary>
    public const string HostUrl = "FILER_HOST_URL";

    /// <summary>The host's Filer home directory. Read by crawl; file search does not gate on it.</summary>
    public const string Home = "FILER_HOME";

    /// <summary>Bearer token for host-extended services; omit for loopback-only functions.</summary>
    public const string HostToken = "FILER_HOST_TOKEN";

    /// <summary>Conversation session id.</summary>
    public const string SessionId = "FILER_SESSION_ID";

    /// <summary>Absolute working path for path-scoped tools.</summary>
    public const string WorkingPath = "FILER_WORKING_PATH";

    /// <summary>Agent folder the agent's own file tools are scoped to.</summary>
    public const string AgentPath = "FILER_AGENT_PATH";

    /// <summary>Per-run combined layered-AGENTS.md context for the coding preprocessor.</summary>
    public const string AgentsContext = "FILER_AGENTS_CONTEXT";

    /// <summary>Comma-separated guard rules disabled for this (sub)agent run.</summary>
    public const string GuardDisabledRules = "FILER_GUARD_DISABLED_RULES";

    /// <summary>The agent's autonomous approval level (a trust tier id, host-owned).</summary>
    public const string TrustLevel = "FILER_TRUST_LEVEL";

    /// <summary>The effective action categories AUTO-APPROVED under the run's trust — the
    /// host resolves this from its own policy chain and forwards it so the agent's
    /// sandbox can hide the model's hands on anything the policy would DENY.
    /// Comma-separated category names from
    /// <see cref="TrustActionCategories"/>; read only alongside
    /// <see cref="TrustConfirmActions"/> — itself sent on EVERY host spawn, so a set
    /// <see cref="TrustLevel"/> without it means an older host.</summary>
    public const string TrustAutoActions = "FILER_TRUST_AUTO_ACTIONS";

    /// <summary>The effective action categories that PROMPT under the run's trust. Always
    /// sent by a host carrying <see cref="TrustAutoActions"/>, including when its
    /// resolution is empty — that is what declares the resolution authoritative.</summary>
    public const string TrustConfirmActions = "FILER_TRUST_CONFIRM_ACTIONS";

    /// <summary>Allowed commands.</summary>
    public const string AllowedCommands = "FILER_ALLOWED_COMMANDS";

    /// <summary>The model-facing chat provider alias the host selected.</summary>
    public const string ChatProvider = "FILER_CHAT_PROVIDER";

    /// <summary>The model-facing chat model the host selected.</summary>
    public const string ChatModel = "FILER_CHAT_MODEL";

    /// <summary>The host's selected plugin MCP base URL.</summary>
    public const string PluginMcpUrl = "FILER_PLUGIN_MCP_URL";

    /// <summary>Host-owned selected plugin ids the agent must enable MCP clients for.</summary>
    public const string RequiredPlugins = "FILER_REQUIRED_PLUGINS";

    /// <summary>Skill discovery roots forwarded from the host.</summary>
    public const string SkillRoots = "FILER_SKILL_ROOTS";

    /// <summary>Comma-separated skill trigger names enabled for this run.</summary>
    public const string SkillsEnabled = "FILER_SKILLS_ENABLED";

    /// <summary>Exact tool names the model must keep loaded across
    /// small-context eviction, per the host's resolution for this run.</summary>
    public const string PinnedTools = "FILER_PINNED_TOOLS";
    /// <summary>Path of the host-owned file holding this run's filesystem write
    /// scope (<see cref="RunWriteScopeFile"/>) — resolved on the host, which
    /// knows the working folder and the compose selection, and handed to the
    /// run as data it honours without recomputing.</summary>
    public const string WriteScopePath = "FILER_RUN_WRITE_SCOPE";

    /// <summary>The run's file-write budget per path: the pace declines the
    /// (n+1)-th write of one file within a run, so an iterative assembly
    /// writes a file whole instead of rewriting it tail by tail.
    /// Unset or <c>0</c> disables the pace.</summary>
    public const string WriteRetryMax = "FILER_WRITE_RETRY_MAX";

    /// <summary>Whether trace mode is on — and only then does the transport
    /// measure the wire-size breakdown the trace panel draws. Unset means
    /// off; the measurement serializes each payload, which is not free at
    /// the volumes a large model hands back.</summary>
    public const string TraceToolIo = "FILER_TRACE_TOOL_IO";

    /// <summary>Every variable the agent honours, for parity checks and capture.</summary>
    public static readonly IReadOnlyList<string> All =
    [
        HostUrl, Home, HostToken, SessionId, WorkingPath, AgentPath, AgentsContext,
        GuardDisabledRules, TrustLevel, TrustAutoActions, TrustConfirmActions,
        AllowedCommands, ChatProvider, ChatModel, PluginMcpUrl, RequiredPlugins, SkillRoots,
        SkillsEnabled, PinnedTools, WriteScopePath, WriteRetryMax, TraceToolIo
    ];
}
/// <summary>
/// The host-owned file holding one run's filesystem write scope.
///
/// The host names every home-reachable folder the run may write host-side, and
/// how, and writes the file once; the run reads this file verbatim. The run
/// receives it as a PATH on its spawn environment and recomputes nothing it
/// could read — the file is data, as <c>FILER_TRUST_AUTO_ACTIONS</c> is before
/// it. This is the filesystem-write scope's host-to-run handoff;
/// the run's <em>self</em>-writes stay behind the write-scope
/// dialog regardless, which this handoff does not widen to the run's own
/// writes when disclosure is off.
///
/// JSON rather than env variables: the set is variable-length (every read root
/// the host permits, plus one path per compose target) and file-System paths
/// are arbitrary strings — and could even contain the comma a comma-separated
/// list would choke on — where honouring env parity is the exception this
/// issue exists to avoid.
/// </summary>
/// <param name="Foreign">Targets under a tree the host has trusted foreign —
/// granted for the session by the question gate or the write-scope dialog.
/// The run keeps its own write guard (so the host opens the scope before
/// Filer approves anything — Filer still approves every filesystem write
/// with double-check and GateGuard), but for a tree the person has
/// already trusted there is nothing left to question: the run writes
/// snugly without asking again.</param>
/// <param name="Only">The run's <em>own</em> writes, upon disclosure failure:
/// when the host trusted nothing because disclosure could not
/// reach the person, a folder name pick scopes the run's self-write
/// approvals to exactly its targets while reads disclose in full;
/// without a pick the run writes under the standard dialog.
/// Null leaves the run's self-writes on the dialog,
/// the earlier contract.</param>
/// <param name="Items">The standing novelty ledger behind
/// <paramref name="Foreign"/>: the raw token each granted tree maps back to.
/// Run-self writes (the cowork /assignment folder) append here host-side, so
/// a mid-call ledger read resolves a persisted grant to its raw target and
/// <c>list_commands</c> discloses it — the same file the
/// agent re-reads between tool calls, so the ledger never goes stale.</param>
/// <param name="HandOffs">The run's standing hand-off targets
/// (<see cref="RunHandOffTarget"/>): ACTIVE hand-offs the person put in the
/// run's Journey menu, handed in as data on its opening prompt — and, under
/// LM Host cowork's dynamic scope, granted as standing realized targets at
/// spawn. Empty opens the immediate-only default: the same
/// file with no targets is what spares a cowork child's dynamic ledger
/// nothing but its own folder.
/// </param>
public sealed record RunWriteScopeFile(
    IReadOnlyList<string>? Foreign = null,
    IReadOnlyList<string>? Only = null,
    IReadOnlyList<string>? Items = null,
    IReadOnlyList<RunHandOffTarget>? HandOffs = null)
{
    /// <summary>File name, composed under the application local folder.</summary>
    public const string FileName = "write-scope.json";

    /// <summary>Serializer options the host and the run share.</summary>
    private static readonly System.Text.Json.JsonSerializerOptions Json =
        new(System.Text.Json.JsonSerializerDefaults.Web);

    /// <summary>Whether the file scopes nothing at all — leaving the disclosed
    /// author in charge of filesystem writes with no ledger gate active.</summary>
    public bool IsEmpty =>
        (Foreign?.Count ?? 0) == 0 &&
        (Only?.Count ?? 0) == 0 &&
        (HandOffs?.Count ?? 0) == 0;

    /// <summary>Serialize to the JSON the host writes and the run reads.</summary>
    public string ToJson() => System.Text.Json.JsonSerializer.Serialize(this, Json);

    /// <summary>Read a scope file the host wrote.</summary>
    public static RunWriteScopeFile Read(string path)
    {
        // Reads the whole file. A missing file throws to the caller, and malformed JSON throws
        // JsonException.
        var text = System.IO.File.ReadAllText(path);
        // Only a JSON null lands here. "{}" gives a scope with every list null, which IsEmpty
        // counts as empty. Web defaults mean camelCase names and case-insensitive reading on both
        // sides.
        return System.Text.Json.JsonSerializer.Deserialize<RunWriteScopeFile>(text, Json)
            ?? throw new System.IO.InvalidDataException(
                "The run's write scope file holds no scope: " + path);
    }
}

/// <summary>
/// One hand-off target for a houseguest run's realization ledger, carried as
/// data on its opening prompt.
/// </summary>
/// <param name="Label">The hand-off's directory label.</param>
/// <param name="Folder">The target folder path.</param>
public sealed record RunHandOffTarget(string Label, string Folder);
