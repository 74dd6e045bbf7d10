/*
 * Builds the JSON objects sent to plugins as hook payloads for file changes, human-in-the-loop
 * requests, channel changes, memorized files and agent turn completion. Each builder copies its
 * arguments into a new JsonObject under fixed camelCase keys without validating them, so a null
 * string becomes a JSON null. The completion payload stores the duration in milliseconds under the
 * key "duration".
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using DalraDex.Mcp.Notifications;
using DalraDex.Mcp.Sessions;

namespace DalraDex.Mcp.Sessions;

/// Payload shapes for the fire-and-forget hooks the host consumes from
/// plugins, kept here as pure builders. camelCase keys to match the
/// event-side serialization conventions.
public static class PluginHookPayloads
{
    /// <summary>
    /// The web defaults give camelCase property names. They are used only for the changes
    /// collection, which is serialized as a whole rather than mapped key by key.
    /// </summary>
    private static readonly JsonSerializerOptions CamelCase = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// The changes list goes through the serializer, so its element properties also come out in
    /// camelCase, matching the hand-written keys around them.
    /// </summary>
    public static JsonObject FileChangeNotify(FileChangeNotification n) => new()
    {
        ["agentId"] = n.AgentId,
        ["channelId"] = n.ChannelId,
        ["folderPath"] = n.FolderPath,
        ["folderDisplayName"] = n.FolderDisplayName,
        ["changes"] = JsonSerializer.SerializeToNode(n.Changes, CamelCase),
        ["summary"] = n.Summary,
        ["isDigest"] = n.IsDigest,
    };

    /// <summary>
    /// Each argument is placed under the key of the same name, so callers must pass the ids and
    /// text in this parameter order.
    /// </summary>
    public static JsonObject HitlRequest(string agentId, string executionId, string requestId,
        string action, string target, string description, string channelId) => new()
    {
        ["agentId"] = agentId,
        ["executionId"] = executionId,
        ["requestId"] = requestId,
        ["action"] = action,
        ["target"] = target,
        ["description"] = description,
        ["channelId"] = channelId,
    };

    /// <summary>
    /// The action string is passed through as given; no set of allowed values is checked here.
    /// </summary>
    public static JsonObject ChannelChanged(string channelId, string path, string action) => new()
    {
        ["channelId"] = channelId,
        ["path"] = path,
        ["action"] = action,
    };

    public static JsonObject FileMemorized(string path) => new()
    {
        ["path"] = path,
    };

    /// Payload for the turn-ended hook (emit.agent.complete), so plugins can
    /// relay the reply.
    public static JsonObject AgentComplete(string sessionId, string? channelId, AgentCompletion completion) => new()
    {
        ["sessionId"] = sessionId,
        ["channelId"] = channelId,
        ["result"] = completion.Result,
        ["duration"] = completion.DurationMs,
        ["outcome"] = completion.Outcome,
        ["reason"] = completion.Reason,
    };
}
