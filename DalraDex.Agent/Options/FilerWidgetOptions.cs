namespace DalraDex.Agent.Options;

/// <summary>
/// Configuration options for the widget rendering agent.
/// </summary>
public sealed class FilerWidgetOptions
{
    /// <summary>
    /// Configuration section name in appsettings.json.
    /// </summary>
    public const string SectionName = "FilerWidget";

    /// <summary>
    /// Whether the Widget agent is enabled.
    /// </summary>
    public bool Enabled { get; set; } = true;
}
