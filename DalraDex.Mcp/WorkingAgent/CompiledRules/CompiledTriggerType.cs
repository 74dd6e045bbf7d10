/*
 * Trigger types serialized to JSON by member name, so renaming a member changes the JSON.
 */
using System.Text.Json.Serialization;

namespace DalraDex.Mcp.WorkingAgent.CompiledRules;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum CompiledTriggerType
{
    File,
    Cron,
    Inbound,
    Chat,
}
