namespace DalraDex.Mcp.Endpoints;

/// <summary>
/// Whether the folder index the chat's RAG round would search is in a state it can answer from.
/// When it is not, a question turn goes to the streaming agent, which searches over MCP instead.
/// </summary>
public interface IFolderScopeIndexGate
{
    /// <summary>
    /// False sends question turns to the streaming agent instead of the RAG round.
    /// </summary>
    bool IsRagInUsableState();
}
