namespace DalraDex.Mcp.WorkingAgent;

/// <summary>
/// The two forms a trigger-built prompt takes — the full folder prompt, and the same one
/// reduced to the single request a quick reply needs.
/// </summary>
internal sealed record RunPrompt(string Instructions, string Request);
