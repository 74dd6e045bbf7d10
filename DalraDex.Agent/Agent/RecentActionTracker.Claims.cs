namespace DalraDex.Agent.Agent;

public static partial class RecentActionTracker
{
    /// <summary>Whether <paramref name="text"/> says an action was done, in a sentence that is neither a plan nor a denial.</summary>
    public static bool ClaimsCompletedAction(string text) =>
        text.Split(['.', '!', '?', '\n', '。'], StringSplitOptions.RemoveEmptyEntries)
            .Any(s => CompletedActionRegex().IsMatch(s) && !FutureIntentRegex().IsMatch(s) && !NegationRegex().IsMatch(s));
}
