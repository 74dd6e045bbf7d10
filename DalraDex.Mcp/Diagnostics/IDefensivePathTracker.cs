namespace DalraDex.Mcp.Diagnostics;

/// <summary>Records defensive-path events and lists the recent ones.</summary>
public interface IDefensivePathTracker
{
    void Record(string category, string detail);

    /// <summary>
    /// Callers that omit max ask for up to fifty recent events.
    /// </summary>
    IReadOnlyList<DefensivePathEvent> RecentEvents(int max = 50);
}
