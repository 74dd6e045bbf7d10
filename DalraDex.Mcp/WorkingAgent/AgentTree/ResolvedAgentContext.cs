namespace DalraDex.Mcp.WorkingAgent.AgentTree;

/// <summary>The AGENTS.md chain for a folder: the joined text and the folders that contributed, outermost first.</summary>
public sealed record ResolvedAgentContext(string Text, IReadOnlyList<string> Sources)
{
    public bool IsEmpty => string.IsNullOrWhiteSpace(Text);
}
