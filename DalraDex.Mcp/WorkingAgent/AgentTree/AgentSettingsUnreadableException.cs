namespace DalraDex.Mcp.WorkingAgent.AgentTree;

/// <summary>A <c>.filer/settings.json</c> on the walk could not be read, parsed or bound.</summary>
public sealed class AgentSettingsUnreadableException(string settingsPath, AgentSettingsUnreadableKind kind, Exception inner)
    : Exception($"Settings file '{settingsPath}' is unreadable ({kind}).", inner)
{
    public string SettingsPath { get; } = settingsPath;

    public AgentSettingsUnreadableKind Kind { get; } = kind;
}
