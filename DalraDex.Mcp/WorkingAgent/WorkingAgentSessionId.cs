namespace DalraDex.Mcp.WorkingAgent;

/// <summary>
/// Session ids for the Working Agent's own runs: a fixed prefix, the first characters of the
/// agent id, and the creation time in milliseconds as hex.
/// </summary>
internal static class WorkingAgentSessionId
{
    /// <summary>
    /// IsOwnedBy matches on this prefix plus the agent part, so changing either means session ids
    /// minted earlier no longer count as owned.
    /// </summary>
    private const string Prefix = "wa-";
    /// <summary>
    /// Agent ids shorter than this are used whole. Example: agent id "0123456789" at 1000 ms gives
    /// "wa-01234567-3e8".
    /// </summary>
    private const int AgentIdPrefixLength = 8;

    /// <summary>A fresh id per session.</summary>
    public static string Create(string agentId, DateTimeOffset now) =>
        $"{Prefix}{AgentPart(agentId)}-{now.ToUnixTimeMilliseconds():x}";

    /// <summary>True when <paramref name="sessionId"/> is one this process minted for
    /// <paramref name="agentId"/>.</summary>
    public static bool IsOwnedBy(string? sessionId, string agentId) =>
        sessionId is not null
        && sessionId.StartsWith(Prefix + AgentPart(agentId) + "-", StringComparison.Ordinal);

    // The first characters of the agent id that a session id carries; Create and IsOwnedBy must agree on them.
    private static string AgentPart(string agentId) => agentId[..Math.Min(agentId.Length, AgentIdPrefixLength)];
}
