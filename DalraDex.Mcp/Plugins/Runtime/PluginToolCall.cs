using System.Collections.Concurrent;

using DalraDex.Mcp.Sessions;
using DalraDex.Mcp.WorkingAgent.Delegation;

namespace DalraDex.Mcp.Plugins.Runtime;

/// <summary>
/// Everything one remote tool call carries across the lazy-tool boundary.
/// </summary>
/// <param name="Chain">
/// The delegation chain the call carries.
/// </param>
public sealed record PluginToolCall(
    string CallId,
    string SessionId,
    DelegationChain Chain,
    AgentSession? Session = null)
{
    /// <summary>
    /// Paths the remote call reported writing.
    /// </summary>
    public ConcurrentQueue<string> Written { get; } = new();
}
