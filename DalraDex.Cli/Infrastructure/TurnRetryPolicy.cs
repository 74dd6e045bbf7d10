using DalraDex.Agent.Turns;

namespace DalraDex.Cli.Infrastructure;

/// <summary>
/// Retry contract for a turn loop (<see cref="TurnRetrier"/>).
///
/// Parameterizes when to retry, what to log, and what text to
/// substitute.
/// </summary>
/// <param name="LogTag">Log prefix identifying which turn kind is retrying.</param>
/// <param name="ShouldRetry">
/// Decides whether the accumulated turn (FinalText plus merge counters)
/// is bad enough to warrant another attempt.
/// </param>
/// <param name="BuildRetryMessage">
/// Builds the corrective user-message appended for the retry attempt
/// from the current FinalText.
/// </param>
/// <param name="StillWorkingMessage">
/// Intermediate response shown while the turn is still being retried.
/// </param>
/// <param name="GiveUpMessage">Final response when retries are exhausted.</param>
/// <param name="GiveUpReason">Log message on give-up.</param>
/// <param name="ResetsContext">
/// Decides, from the merge counters, whether the retry resets context.
/// </param>
/// <param name="ForceTextOnRetry">Force a text-only response on retry.</param>
/// <param name="ForceToolOnRetry">Force a tool-only response on retry.</param>
internal sealed record TurnRetryPolicy(
    string LogTag,
    Func<string, TurnEventMerge.MergeCounters, bool> ShouldRetry,
    Func<string, string> BuildRetryMessage,
    string StillWorkingMessage,
    string GiveUpMessage,
    string GiveUpReason,
    Func<TurnEventMerge.MergeCounters, bool> ResetsContext,
    bool ForceTextOnRetry = false,
    bool ForceToolOnRetry = false
)
{
    /// <summary>Never reset context.</summary>
    public static readonly Func<TurnEventMerge.MergeCounters, bool> Never = _ => false;

    /// <summary>Always reset context.</summary>
    public static readonly Func<TurnEventMerge.MergeCounters, bool> Always = _ => true;

    /// <summary>Reset only when no tools answered the turn.</summary>
    public static readonly Func<TurnEventMerge.MergeCounters, bool> UnlessToolsAnswered = counters =>
        counters.SuccessfulToolNames.Count == 0;
}
