using Microsoft.Extensions.Logging;

namespace DalraDex.Agent.Mcp;

/// <summary>The connection to the plugin runtime's MCP server, at <c>FILER_PLUGIN_MCP_URL</c> when the host set one.</summary>
public sealed class PluginMcpConnection(ILogger<PluginMcpConnection>? logger = null)
    : McpHttpConnection(Environment.GetEnvironmentVariable("FILER_PLUGIN_MCP_URL"), "plugin", logger), IPluginMcpConnection;
