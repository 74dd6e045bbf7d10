namespace DalraDex.Mcp.Tools;

/// <summary>
/// What <c>capability_search</c> answers with.
/// </summary>
/// <remarks>
/// The recommendation is assembled here once so every consumer states the
/// same thing.
/// </remarks>
public sealed class CapabilitySearchResult
{
    public bool Success { get; init; }

    public string? Error { get; init; }

    /// <summary>Which sources were searched — shown as a scope line so emptiness reads as truthful.</summary>
    public string? Note { get; init; }

    /// <summary>
    /// Starts as an empty list rather than null when no matches are set. Note states the scope an
    /// empty list covers.
    /// </summary>
    public List<CapabilityMatch> Plugins { get; init; } = [];

    /// <summary>Guidance for the agent.</summary>
    public string? Message { get; init; }

    /// <summary>Whether the result should be put back to the user as the turn's answer.</summary>
    public bool EndsTurn { get; init; }
}
