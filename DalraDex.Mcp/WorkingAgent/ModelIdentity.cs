namespace DalraDex.Mcp.WorkingAgent;

/// <summary>
/// Which model produced a decision. Recorded alongside every decision row, resolved once per execution, never retroactively
/// edited — so renaming a model can't rewrite what an agent did.
/// </summary>
/// <param name="Provider">"local" for the machine's active local model (text generation — LMSupply), otherwise the remote provider name.</param>
/// <param name="ModelId">Provider-specific model identifier, or null when it is unknown.</param>
public readonly record struct ModelIdentity(string Provider, string? ModelId);
