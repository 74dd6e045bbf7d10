namespace DalraDex.Wire;

public static class ContextBudget
{
    public const int WorkingFloorTokens = 8192;
    public const int UnusableTokens = 512;
}
