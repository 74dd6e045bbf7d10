namespace DalraDex.Agent.Tracking;

/// <summary>Token usage over a period.</summary>
public sealed record UsageStatistics(long InputTokens, long OutputTokens, int Requests);
