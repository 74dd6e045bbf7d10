/*
 * Interface for raising named plugin hook events with a JSON payload, reporting an agent's
 * completion, and relaying a session message. The plugin list is optional only for RaiseAsync.
 */
using System.Text.Json.Nodes;

namespace DalraDex.Mcp.Sessions;

public interface IPluginHookNotifier
{
    Task RaiseAsync(string eventName, JsonObject payload, IReadOnlyList<string>? plugins = null, CancellationToken ct = default);

    Task NotifyAgentCompleteAsync(string sessionId, string channelId, AgentCompletion completion, IReadOnlyList<string> plugins, string replyTo, CancellationToken ct = default);

    Task<RelayDelivery> RelaySessionMessageAsync(string sessionId, string channelId, string result, string plugin, IReadOnlyList<string> plugins, CancellationToken ct = default);
}
