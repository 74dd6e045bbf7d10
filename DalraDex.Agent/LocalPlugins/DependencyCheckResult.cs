namespace DalraDex.Agent.LocalPlugins;

/// <summary>Whether a plugin's runtimes are present, and which are missing.</summary>
public sealed record DependencyCheckResult(bool Satisfied, IReadOnlyList<string> Missing);
