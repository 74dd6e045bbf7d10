namespace DalraDex.Cli.Infrastructure;

/// <summary>The turn used every tool round it may take and still wanted more; the task, not the provider, is the problem.</summary>
public sealed class StepLimitReachedException()
    : Exception("The task needed more steps than one turn allows, so it stopped before it was done. Split it into smaller requests.");
