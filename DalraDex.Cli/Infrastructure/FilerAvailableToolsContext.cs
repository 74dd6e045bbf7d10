using IronHive.Agent.Mode;

namespace DalraDex.Cli.Infrastructure;

/// <summary>The acting agent's tool catalog for this session, as the loop factory last offered it.</summary>
public sealed class FilerAvailableToolsContext : IAvailableToolsContext
{
    /// <summary>
    /// Replaced whole rather than edited, so a reader on another thread sees one complete set;
    /// names compare case-sensitively.
    /// </summary>
    private volatile HashSet<string> _names = new(StringComparer.Ordinal);

    public bool IsAvailable(string toolName) => _names.Contains(toolName);

    public void SetAvailableTools(IReadOnlyCollection<string> toolNames) => _names = new HashSet<string>(toolNames, StringComparer.Ordinal);
}
