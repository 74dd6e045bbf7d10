namespace DalraDex.Mcp.Tools;

/// <summary>
/// What the agent gets back from <c>request_install</c>.
/// </summary>
/// <remarks>
/// Everything after this is the user's decision. <c>Message</c> tells the
/// agent what to do next.
/// </remarks>
public sealed class InstallRequestResult
{
    public bool Success { get; init; }

    public string? Error { get; init; }

    /// <summary>
    /// Holds the agent's next step. Read it together with EndsTurn, which says whether to stop.
    /// </summary>
    public string? Message { get; init; }

    /// <summary>The result was put back as the turn's answer — stop the turn.</summary>
    public bool EndsTurn { get; init; }
}
