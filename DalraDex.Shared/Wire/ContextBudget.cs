namespace DalraDex.Wire;

/// <summary>
/// Token thresholds for the model's context window.
/// </summary>
public static class ContextBudget
{
    /// <summary>
    /// UnusableTokens (512) is below this floor, which is sixteen times it.
    /// </summary>
    public const int WorkingFloorTokens = 8192;
    public const int UnusableTokens = 512;
}
