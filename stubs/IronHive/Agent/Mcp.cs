// A small replacement of the IronHive package, which no registry here serves.
using IronHive.Agent.Context;
using Microsoft.Extensions.AI;
using ModelContextProtocol.Client;

namespace IronHive.Agent.Mcp;

public static class McpPluginManager
{
    /// <summary>The MCP tool with the retrieval words its server declared (the title and the description's first sentence).</summary>
    public static AITool WithDeclaredHints(McpClientTool tool)
    {
        var title = tool.ProtocolTool.Title ?? tool.ProtocolTool.Annotations?.Title;
        return string.IsNullOrWhiteSpace(title) ? tool : tool.WithRetrievalHints([title], null);
    }
}
