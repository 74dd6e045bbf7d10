/*
 * Defines the JSON shape of a compiled rules document: a document record holds a schema version,
 * source hash, compile time and a list of rules, and each rule holds a trigger and an optional
 * source span. Every property is bound to a snake_case JSON key through JsonPropertyName, so the
 * serialized names differ from the C# names.
 */
namespace DalraDex.Mcp.WorkingAgent.CompiledRules;

using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// Immutable compiled rules document.
/// </summary>
public sealed record CompiledRulesDocument(
    [property: JsonPropertyName("schema_version")] int SchemaVersion,
    [property: JsonPropertyName("source_hash")] string SourceHash,
    [property: JsonPropertyName("compiled_at")] DateTimeOffset CompiledAt,
    [property: JsonPropertyName("rules")] IReadOnlyList<CompiledRule> Rules)
{
    /// <summary>
    /// The version number this code declares as current; nothing here compares it with
    /// SchemaVersion.
    /// </summary>
    public const int CurrentSchemaVersion = 1;
}

/// <summary>
/// Parameters after OutputTemplate have defaults, so JSON lacking those keys leaves them null or
/// false.
/// </summary>
public sealed record CompiledRule(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("trigger")] CompiledTrigger Trigger,
    [property: JsonPropertyName("action")] string Action,
    [property: JsonPropertyName("capability_refs")] IReadOnlyList<string> CapabilityRefs,
    [property: JsonPropertyName("output_template")] string OutputTemplate,
    [property: JsonPropertyName("source_span")] CompiledSourceSpan? SourceSpan = null,
    [property: JsonPropertyName("notes")] string? Notes = null,
    [property: JsonPropertyName("target_folder")] string? TargetFolder = null,
    [property: JsonPropertyName("alternative_group")] string? AlternativeGroup = null,
    [property: JsonPropertyName("output_optional")] bool OutputOptional = false,
    [property: JsonPropertyName("task")] string? Task = null,
    [property: JsonPropertyName("when")] string? When = null)
{
    /// <summary>
    /// The Action value for delegation; the record does not check Action against it.
    /// </summary>
    public const string DelegateAction = "delegate";
}

/// <summary>
/// Every field except Type is optional and defaults to null.
/// </summary>
public sealed record CompiledTrigger(
    [property: JsonPropertyName("type")] CompiledTriggerType Type,
    [property: JsonPropertyName("event")] string? Event = null,
    [property: JsonPropertyName("pattern")] string? Pattern = null,
    [property: JsonPropertyName("expression")] string? Expression = null,
    [property: JsonPropertyName("channel_hint")] string? ChannelHint = null);

public sealed record CompiledSourceSpan(
    [property: JsonPropertyName("start_line")] int StartLine,
    [property: JsonPropertyName("end_line")] int EndLine);
