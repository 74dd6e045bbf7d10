namespace DalraDex.Agent.Tracking;

/// <summary>
/// Tracks model usage statistics including token consumption and request counts.
/// </summary>
public interface IUsageTracker
{
    /// <summary>
    /// Records a successful model request with token usage.
    /// </summary>
    /// <param name="modelId">The model identifier used for the request.</param>
    /// <param name="inputTokens">Number of input tokens consumed.</param>
    /// <param name="outputTokens">Number of output tokens generated.</param>
    void Record(string modelId, int inputTokens, int outputTokens);

    /// <summary>
    /// Gets statistics for the current application session.
    /// </summary>
    UsageStatistics GetSessionStatistics();

    /// <summary>
    /// Gets statistics for today.
    /// </summary>
    UsageStatistics GetTodayStatistics();

    /// <summary>
    /// Gets statistics for a custom date range.
    /// </summary>
    /// <param name="start">Start of the period (inclusive).</param>
    /// <param name="end">End of the period (inclusive).</param>
    UsageStatistics GetStatistics(DateTimeOffset start, DateTimeOffset end);
}
