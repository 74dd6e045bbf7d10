namespace DalraDex.Mcp.WorkingAgent;

/// <summary>
/// Serialized settings for a working agent, stored as JSON in settings.json.
/// Parameters that don't fit on the <see cref="WorkingAgentEntry"/> domain
/// object live under a typed section here.
/// </summary>
public sealed class AgentSettingsDto
{
    /// <summary>
    /// Gets or sets the schema version.
    /// </summary>
    public int Version { get; set; } = 1;

    /// <summary>
    /// Plugin folder allow-list. Null = discover every plugin.
    /// </summary>
    public List<string>? PluginAllowList { get; set; }

    /// <summary>
    /// Skill folder allow-list. Null = discover every skill.
    /// </summary>
    public List<string>? SkillAllowList { get; set; }

    /// <summary>
    /// Guard-rule opt-outs for this agent.
    /// </summary>
    public GuardRulesSettings? GuardRules { get; set; }

    /// <summary>
    /// Which tools the triggered run registers; empty or absent means the
    /// full set.
    /// </summary>
    public string? TriggerToolScope { get; set; }

    /// <summary>
    /// Watch settings — depth, debounce, ignore-patterns, mode and timeout.
    /// Initialized so the section is never null.
    /// </summary>
    public WatchSettings Watch { get; set; } = new();

    /// <summary>
    /// Trust tier settings.
    /// </summary>
    public TrustSettings Trust { get; set; } = new();

    /// <summary>
    /// Retrieval-augmented generation settings for this agent.
    /// </summary>
    public RagSettings Rag { get; set; } = new();

    /// <summary>
    /// Cron schedules configured for this agent.
    /// </summary>
    public List<ScheduleConfig> Schedules { get; set; } = new();

    /// <summary>
    /// Gets or sets the self-healing configuration (stuck-run detection,
    /// error recovery, schedule miss catch-up).
    /// </summary>
    public SelfHealingSettings? SelfHealing { get; set; }
}

/// <summary>
/// Self-healing configuration for a working agent — automatic recovery from
/// stuck runs, error-failed runs, and missed schedule fires.
/// </summary>
public sealed class SelfHealingSettings
{
    /// <summary>
    /// Gets or sets whether self-healing is turned on. Default on.
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Gets or sets how long a run may go without a progress update before a
    /// warning is logged. Minutes. Default 10.
    /// </summary>
    public int StuckThresholdMinutes { get; set; } = 10;

    /// <summary>
    /// Gets or sets how long a run may go without progress before it is
    /// treated as stuck and cleared. Minutes. Default 30.
    /// </summary>
    public int StuckKillThresholdMinutes { get; set; } = 30;

    /// <summary>
    /// Gets or sets the cooldown between consecutive retries for the same agent
    /// after an Error-failed run. Minutes. Default 10.
    /// </summary>
    public int ErrorRecoveryCooldownMinutes { get; set; } = 10;
}

/// <summary>
/// Watch configuration stored inside a working agent's settings.json.
/// </summary>
public sealed class WatchSettings
{
    /// <summary>Valid range of the debounce window in milliseconds (100–10000).</summary>
    public static readonly (int Min, int Max) DebounceRangeMs = (100, 10000);

    /// <summary>Valid range of the watch timeout in minutes (1–1440, one day).</summary>
    public static readonly (int Min, int Max) TimeoutRangeMinutes = (1, 1440);
    /// <summary>
    /// Gets or sets the watch depth.
    /// </summary>
    public string? Depth { get; set; }

    /// <summary>
    /// Gets or sets the debounce window in milliseconds.
    /// </summary>
    public int DebounceMs { get; set; }

    /// <summary>
    /// Gets or sets ignore patterns (glob).
    /// </summary>
    public List<string>? IgnorePatterns { get; set; }

    /// <summary>
    /// Gets or sets the watch mode.
    /// </summary>
    public string? Mode { get; set; }

    /// <summary>
    /// Gets or sets what happens at the watch timeout.
    /// </summary>
    public string? TimeoutAction { get; set; }

    /// <summary>
    /// Gets or sets the delay in minutes before the watch timeout fires: 1–1440.
    /// </summary>
    public int TimeoutMinutes { get; set; }

    /// <summary>
    /// Validates the numeric fields against their compile-time ranges. Returns
    /// null when valid; otherwise a (field path, English reason) for the first
    /// out-of-range value. No I/O.
    /// </summary>
    public (string Field, string Message)? FirstOutOfRange()
    {
        // Only the first failing field is reported, with debounce checked before timeout. A
        // default-constructed WatchSettings has both fields at 0, so it reports debounce_ms.
        if (DebounceMs < DebounceRangeMs.Min || DebounceMs > DebounceRangeMs.Max)
            return ("$.settings.watch.debounce_ms",
                $"Debounce must be between {DebounceRangeMs.Min} and {DebounceRangeMs.Max} ms.");
        // 1440 minutes is 24 × 60, one day. Both bounds are inclusive, so 1 and 1440 pass.
        if (TimeoutMinutes < TimeoutRangeMinutes.Min || TimeoutMinutes > TimeoutRangeMinutes.Max)
            return ("$.settings.watch.timeout_minutes",
                $"The wait before acting must be between {TimeoutRangeMinutes.Min} and {TimeoutRangeMinutes.Max} minutes.");
        // Null means both numeric fields are within their inclusive ranges. The string and list
        // fields are not checked here.
        return null;
    }

    /// <summary>
    /// Clamps every numeric field to its compile-time range in place.
    /// </summary>
    public void ApplyRanges()
    {
        // Example: 50 becomes 100, 20000 becomes 10000, and 100 and 10000 pass through unchanged.
        DebounceMs = Math.Clamp(DebounceMs, DebounceRangeMs.Min, DebounceRangeMs.Max);
        // A TimeoutMinutes of 0, the default for a fresh instance, becomes 1.
        TimeoutMinutes = Math.Clamp(TimeoutMinutes, TimeoutRangeMinutes.Min, TimeoutRangeMinutes.Max);
    }
}

/// <summary>
/// Trust tier configuration stored inside a working agent's settings.json.
/// </summary>
public sealed class TrustSettings
{
    /// <summary>
    /// Gets or sets the trust level.
    /// </summary>
    public string? Level { get; set; }

    /// <summary>
    /// Derives AutoActions/ConfirmActions from <see cref="Level"/> via
    /// <see cref="DalraDex.Wire.TrustTierTable.Resolve"/>.
    /// </summary>
    public void ApplyTier()
    {
        // AutoActions and ConfirmActions are always overwritten, so any values read from JSON for
        // them are discarded. AllowedCommands is left as it is.
        var tier = DalraDex.Wire.TrustTierTable.Resolve(Level);
        // Copying into new lists keeps later edits to this settings object from reaching the tier
        // table's own collections.
        AutoActions = new List<string>(tier.AutoActions);
        ConfirmActions = new List<string>(tier.ConfirmActions);
    }

    /// <summary>Gets or sets the action names that run without confirmation.</summary>
    public List<string>? AutoActions { get; set; }

    /// <summary>Gets or sets the action names that require confirmation.</summary>
    public List<string>? ConfirmActions { get; set; }

    /// <summary>
    /// Gets or sets the allowed command names.
    /// </summary>
    public List<string>? AllowedCommands { get; set; }
}

/// <summary>
/// Per-agent guard-rule opt-outs.
/// </summary>
public sealed class GuardRulesSettings
{
    /// <summary>
    /// Gets or sets the guard-rule ids this agent skips.
    /// </summary>
    public List<string> DisabledRules { get; set; } = new();
}

/// <summary>
/// Retrieval-augmented generation configuration stored inside a working
/// agent's settings.json.
/// </summary>
public sealed class RagSettings
{
    /// <summary>
    /// Gets or sets whether RAG is enabled for this agent. Default on.
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Gets or sets glob patterns excluded from this agent's index.
    /// </summary>
    public List<string> Exclude { get; set; } = new();

    /// <summary>
    /// Gets or sets whether tool results are remembered into this agent's
    /// index.
    /// </summary>
    public bool AutoMemorize { get; set; }

    /// <summary>
    /// Gets or sets whether sibling (parent-directory) files are eligible for
    /// automatic inclusion.
    /// </summary>
    public bool IncludeParent { get; set; }
}

/// <summary>
/// Configuration for a single cron schedule within a working agent.
/// </summary>
public sealed class ScheduleConfig
{
    /// <summary>
    /// Gets or sets the unique schedule name (e.g., "morning-sweep").
    /// </summary>
    public required string Name { get; set; }

    /// <summary>
    /// Gets or sets the cron expression.
    /// </summary>
    public required string Cron { get; set; }

    /// <summary>
    /// Gets or sets a human-readable purpose for this schedule, shown to the
    /// user in the settings drawer next to the raw cron expression.
    /// </summary>
    public string? Description { get; set; }

    /// <summary>
    /// Gets or sets whether the schedule is enabled. Default true.
    /// </summary>
    public bool Enabled { get; set; } = true;
}
