using DalraDex.Wire;

namespace DalraDex.Agent.Server;

/// <summary>
/// Prefixes a user turn with the current wall time in the user's zone.
/// </summary>
public static class TurnClock
{
    /// <summary>The block's fixed prefix.</summary>
    public const string LinePrefix = "[Now: ";

    /// <summary>
    /// Renders the envelope block for the given instant and zone.
    /// </summary>
    public static string Line(DateTimeOffset utcNow, TimeZoneInfo zone)
        => LinePrefix + LocalClock.Describe(utcNow, zone) + "]";

    /// <summary>Prepend the envelope block to one user message's content.</summary>
    public static string Apply(string content, DateTimeOffset utcNow, TimeZoneInfo zone)
        => Line(utcNow, zone) + "\n" + content;
}
