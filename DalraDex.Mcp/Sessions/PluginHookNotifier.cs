using System.Text.Json.Nodes;
using DalraDex.Mcp.Plugins.Runtime;
using DalraDex.Rag.Processes;
using Microsoft.Extensions.Logging;

namespace DalraDex.Mcp.Sessions;

/// <summary>
/// Host events for plugins, delivered through the plugin runtime's <c>events/emit</c>. A hook is best effort:
/// without a runtime, or when it fails, the event is dropped and logged. A relay reports whether the named
/// plugin handled the message.
/// </summary>
public sealed partial class PluginHookNotifier(PluginRuntimeSupervisor runtime, ILogger<PluginHookNotifier> logger) : IPluginHookNotifier
{
    public async Task RaiseAsync(string eventName, JsonObject payload, IReadOnlyList<string>? plugins = null, CancellationToken ct = default)
    {
        // Without a configured runtime the event is dropped without a log line.
        if (!runtime.IsConfigured)
            return;
        try
        {
            await runtime.EmitEventAsync(eventName, payload, plugins, ct);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or JsonRpcException or OperationCanceledException)
        {
            LogHookFailed(logger, eventName, ex.Message);
        }
    }

    public Task NotifyAgentCompleteAsync(string sessionId, string channelId, AgentCompletion completion,
        IReadOnlyList<string> plugins, string replyTo, CancellationToken ct = default)
    {
        var payload = PluginHookPayloads.AgentComplete(sessionId, channelId, completion);
        // Added on top of the shared agent-complete payload, only for this event.
        payload["replyTo"] = replyTo;
        return RaiseAsync("onAgentComplete", payload, plugins, ct);
    }

    public async Task<RelayDelivery> RelaySessionMessageAsync(string sessionId, string channelId, string result,
        string plugin, IReadOnlyList<string> plugins, CancellationToken ct = default)
    {
        if (!runtime.IsConfigured)
            return RelayDelivery.NotSent("the plugin runtime is not configured");
        try
        {
            var reply = await runtime.EmitEventAsync("onSessionMessage",
                new JsonObject { ["sessionId"] = sessionId, ["channelId"] = channelId, ["result"] = result },
                [plugin], ct);
            return RelayDelivery.FromEmitReply(reply, plugin);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or JsonRpcException)
        {
            LogHookFailed(logger, "onSessionMessage", ex.Message);
            return RelayDelivery.NotSent(ex.Message);
        }
    }

    [LoggerMessage(Level = LogLevel.Warning, Message = "[plugins] the {Event} hook was not delivered: {Reason}")]
    private static partial void LogHookFailed(ILogger logger, string @event, string reason);
}
