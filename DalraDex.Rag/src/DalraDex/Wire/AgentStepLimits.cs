namespace DalraDex.Wire;

public static class AgentStepLimits
{
    public const int LocalRoute = 10;
    public const int RemoteRoute = 40;
    public const int AnyRoute = 40;
}
