using DalraDex.Agent.Agent;
using IronHive.Agent.Loop;
using Microsoft.Extensions.Logging;

namespace DalraDex.Agent.Narration;

/// <summary>
/// Notices a reply that says an action was done when no tool ran in the whole user message: the model
/// narrated instead of acting. It logs the case; it does not change the reply.
/// </summary>
public sealed class NarrationCheckObserver(string? preferredLanguage, ILogger? logger) : ITurnObserver
{
    private int _toolCalls;
    private string _lastText = string.Empty;

    public string? PreferredLanguage => preferredLanguage;

    /// <summary>Whether the last message's reply claimed an action no tool took.</summary>
    public bool LastMessageNarrated { get; private set; }

    public void BeginMessage()
    {
        _toolCalls = 0;
        _lastText = string.Empty;
        LastMessageNarrated = false;
    }

    public void OnTurnCompleted(TurnRecord turn)
    {
        // Tool calls add up over every turn of the message, but only the last turn's text is kept,
        // so the claim is judged on the final reply.
        _toolCalls += turn.ToolCalls;
        _lastText = turn.Text;
    }

    public void EndMessage()
    {
        // One tool call anywhere in the message clears the flag. BeginMessage must run first, or
        // counts from the previous message carry over.
        LastMessageNarrated = _toolCalls == 0 && RecentActionTracker.ClaimsCompletedAction(_lastText);
        if (LastMessageNarrated)
            logger?.LogWarning("The reply claims a completed action but no tool ran this message");
    }
}
