namespace DalraDex.Mcp.WorkingAgent;

/// <summary>
/// Typed request bodies for the Working Agent web API.
/// </summary>
public sealed class ActivateAgentRequest
{
    public required string FolderPath { get; init; }

    public string? DisplayName { get; init; }

    public string? TrustLevel { get; init; }

    public List<string>? PluginAllowList { get; init; }

    public int? WatchDepth { get; init; }
}

public sealed class RelocateAgentFolderRequest
{
    public required string FolderPath { get; init; }
}

public sealed class SetAgentsMdRequest
{
    public required string Content { get; init; }
}

public sealed class SetSettingsRequest
{
    public required AgentSettingsDto Settings { get; init; }
}

public sealed class AddScheduleRequest
{
    public required string Name { get; init; }

    public required string CronExpression { get; init; }

    public string? Description { get; init; }

    public string? Prompt { get; init; }

    /// <summary>
    /// A schedule added without this field starts enabled.
    /// </summary>
    public bool Enabled { get; init; } = true;
}

public sealed class UpdateScheduleRequest
{
    public string? Name { get; init; }

    public string? CronExpression { get; init; }

    public string? Description { get; init; }

    /// <summary>
    /// Nullable, unlike in AddScheduleRequest, so an omitted value can be told apart from false.
    /// </summary>
    public bool? Enabled { get; init; }

    public string? Prompt { get; init; }
}

/// <summary>
/// The names of the rules to switch off, as a whole list; switching a rule on again is removing
/// its name from what is posted.
/// </summary>
public sealed class UpdateGuardRulesRequest
{
    /// <summary>
    /// The list replaces the previous set rather than adding to it. An empty list leaves no rule
    /// switched off.
    /// </summary>
    public required List<string> DisabledRules { get; init; }
}
