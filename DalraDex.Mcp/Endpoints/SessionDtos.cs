using System.Text.Json.Serialization;

namespace DalraDex.Mcp.Endpoints;

/// <summary>
/// Request body for the <c>POST /v1/sessions</c> endpoint.
/// </summary>
public record CreateSessionDto(
    [property: JsonPropertyName("channel_id")] string? ChannelId = null,
    string? Path = null);

/// <summary>
/// Request body for the <c>POST /v1/sessions/{id}/chat</c> endpoint.
/// </summary>
public record ChatRequestDto(
    string Content,
    [property: JsonPropertyName("provider_name")] string? ProviderName = null,
    string? Model = null,
    [property: JsonPropertyName("tool_scope")] string? ToolScope = null,
    [property: JsonPropertyName("tool_names")] string[]? ToolNames = null,
    [property: JsonPropertyName("tool_mode")] string? ToolMode = null);

/// <summary>
/// Request body for the <c>POST /v1/sessions/{id}/app-undo</c> endpoint.
/// </summary>
/// <param name="TurnId">Identifier of the completed built-in app turn to revert.</param>
/// <param name="App">Name of the built-in app whose turn is reverted.</param>
/// <param name="RemoveAdded">Optional flag telling whether entries the turn added are removed.</param>
public record AppUndoDto(
    [property: JsonPropertyName("turn_id")] string TurnId,
    string App,
    [property: JsonPropertyName("remove_added")] bool? RemoveAdded = null);

/// <summary>
/// Request body for the <c>POST /v1/sessions/{id}/hitl/respond</c> endpoint.
/// </summary>
/// <param name="RequestId">Correlation id of the pending approval; optional.</param>
/// <param name="Scope">Optional scope of the approval.</param>
/// <param name="Instead">Optional path the agent should use instead of the one it asked for.</param>
public record HitlResponseDto(
    bool Approved,
    string? Reason = null,
    [property: JsonPropertyName("request_id")]
    string? RequestId = null,
    [property: JsonPropertyName("scope")]
    string? Scope = null,
    [property: JsonPropertyName("instead")]
    string? Instead = null);

/// <summary>
/// Result of a <c>POST /v1/sessions/{id}/hitl/answer</c> call.
/// </summary>
public record HitlAnswerResult(
    [property: JsonPropertyName("granted")]
    string Granted,
    [property: JsonPropertyName("root")]
    string Root,
    [property: JsonPropertyName("refused")]
    string Refused,
    [property: JsonPropertyName("shape")]
    string? Shape = null);

/// <summary>
/// Request body for <c>POST /v1/sessions/{id}/grant</c>.
/// </summary>
/// <param name="Shape">Optional shape the granted root must have.</param>
public record ChatGrantDto(
    [property: JsonPropertyName("category")] string Category,
    [property: JsonPropertyName("root")] string Root,
    [property: JsonPropertyName("shape")] string? Shape = null);

/// <summary>
/// Request body for <c>POST /v1/sessions/{id}/context-update</c>.
/// </summary>
public record ContextUpdateDto(
    [property: JsonPropertyName("working_path")] string WorkingPath,
    [property: JsonPropertyName("selected_items")] string[]? SelectedItems = null);
