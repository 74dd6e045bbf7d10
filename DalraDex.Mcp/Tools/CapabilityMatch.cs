namespace DalraDex.Mcp.Tools;

/// <summary>One match from <c>capability_search</c>.</summary>
public sealed class CapabilityMatch
{
    /// <summary>
    /// Required members must be set in the object initializer. The compiler rejects any
    /// construction that leaves Name, DisplayName or Description unset.
    /// </summary>
    public required string Name { get; init; }

    public required string DisplayName { get; init; }

    public required string Description { get; init; }

    /// <summary>Its tool names, enough for an agent to tell it apart from one called with a similar name.</summary>
    public List<string> Tools { get; init; } = [];

    /// <summary>
    /// Its tools reach outside the device (network/online service) — a statement
    /// about the plugin's tools, not the consent the user gives.
    /// </summary>
    public bool ReachesOutside { get; init; }

    /// <summary>
    /// Set only when the plugin needs a newer host than the one running.
    /// </summary>
    public string? NeedsNewerFiler { get; init; }
}
