namespace DalraDex.Mcp.Endpoints;

/// <summary>
/// Tells a chat turn that asks something from one that tells the agent to do something, so only a
/// question is answered from the folder's index.
/// </summary>
internal static class QuestionTurnClassifier
{
    /// <summary>Words a question opens with (a command opens with a verb such as "move" or "create").</summary>
    private static readonly HashSet<string> QuestionOpeners = new(StringComparer.OrdinalIgnoreCase)
    {
        "what", "what's", "which", "who", "whom", "whose", "where", "when", "why", "how",
        "is", "are", "was", "were", "does", "do", "did", "can", "could", "should", "would", "will",
        "has", "have", "had",
    };

    /// <summary>True when the turn ends with a question mark or opens with a question word.</summary>
    internal static bool IsQuestion(string content)
    {
        var text = content.Trim();
        // Empty or whitespace-only input is never a question.
        if (text.Length == 0)
            return false;
        // Both the ASCII and the full-width question mark count.
        if (text.EndsWith('?') || text.EndsWith('？'))
            return true;
        // The first word ends at a space, tab, newline or comma, so "How, then" checks "How". A
        // one-word turn is checked whole, ignoring case.
        var end = text.IndexOfAny([' ', '\t', '\n', ',']);
        return QuestionOpeners.Contains(end < 0 ? text : text[..end]);
    }
}
