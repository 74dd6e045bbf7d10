namespace DalraDex.Wire;

/// <summary>The approval (HITL) vocabulary the host and the agent share.</summary>
public static class ApprovalWire
{
    /// <summary>How long a chat's approval request waits for the person before it lapses.</summary>
    public static readonly TimeSpan ChatApprovalWindow = TimeSpan.FromMinutes(10);

    /// <summary>
    /// The reason sent to the agent with the person's answer: their own reason, and on a refusal
    /// that names another path, that path to use instead.
    /// </summary>
    public static string? ReasonOf(bool approved, string? reason, string? instead)
    {
        // An approval, or a refusal naming no other path, carries only the person's own reason,
        // and a blank reason becomes null.
        if (approved || string.IsNullOrWhiteSpace(instead))
            return string.IsNullOrWhiteSpace(reason) ? null : reason;

        var use = $"Use '{instead}' instead.";
        // For example, reason "too risky" and instead "git stash" give "too risky Use 'git stash'
        // instead."
        return string.IsNullOrWhiteSpace(reason) ? use : $"{reason} {use}";
    }
}
