using Microsoft.Extensions.AI;

namespace DalraDex.Agent.Mcp;

/// <summary>
/// A single plugin's MCP server connection.
///
/// WHY an interface at all: the FIRST test of the whole plugin decomposition asks — does a
/// plugin loaded this way respond to MCP initialize over stdio. That behaviour has to be testable without
/// spawning a real plugin process, which need not exist on the dev machine. The interface is the seam;
/// <see cref="PluginMcpConnection"/> is the real implementation behind it.
/// </summary>
public interface IPluginMcpConnection : IAsyncDisposable
{
    /// <summary>
    /// Gets whether the connection is active.
    /// </summary>
    bool IsConnected { get; }

    /// <summary>
    /// Connects to the plugin's MCP server. Throws PluginUnavailableException when the server cannot be
    /// started or does not initialize — the caller records an install failure, it does not crash.
    /// </summary>
    Task ConnectAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Disconnects from the plugin's MCP server.
    /// </summary>
    Task DisconnectAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets the plugin's tools as AITool instances. These are plugin-namespaced — the agent never sees a
    /// plugin's tools unprefixed.
    /// </summary>
    Task<IReadOnlyList<AITool>> GetToolsAsync(CancellationToken cancellationToken = default);
}
