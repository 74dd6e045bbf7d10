namespace DalraDex.Wire;

/// <summary>
/// Maximum tool-loop steps per turn, by route.
/// </summary>
public static class AgentStepLimits
{
    public const int LocalRoute = 10;
    public const int RemoteRoute = 40;
    /// <summary>
    /// Same as RemoteRoute, the larger of the two limits.
    /// </summary>
    public const int AnyRoute = 40;
}
