namespace DalraDex.Mcp.WorkingAgent;

/// <summary>
/// One guard rule and whether it is switched off.
/// </summary>
public sealed record GuardRuleDto(
    string Id,
    string Name,
    string Category,
    string Severity,
    string Description,
    bool IsDisabled,
    bool AlwaysOn = false);

/// <summary>
/// Rules holds each rule with its state; DisabledRules lists the names switched off.
/// </summary>
public sealed record GuardRulesStatusDto(
    IReadOnlyList<GuardRuleDto> Rules,
    IReadOnlyList<string> DisabledRules);
