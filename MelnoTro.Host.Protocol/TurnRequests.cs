namespace MelnoTro.Host.Protocol;

/// <summary>A user message that starts a turn.</summary>
/// <param name="Model">The model the turn runs on, when not the session's own.</param>
/// <param name="Scope">How the turn's tools are narrowed, and its instructions.</param>
public record UserMessageRequest(string Content, string? Model = null, TurnOptions? Scope = null) : ServerRequest;

/// <summary>What one turn may use.</summary>
/// <param name="ToolNames">The only tools offered this turn; <see langword="null"/> for all.</param>
/// <param name="ToolMode">How the tools are offered.</param>
/// <param name="Instructions">Instructions for this turn alone.</param>
public record TurnOptions(string[]? ToolNames = null, string? ToolMode = null, string? Instructions = null);

/// <summary>Stop the running turn.</summary>
public record CancelRequest : ServerRequest;

/// <summary>The answer to a <see cref="HitlRequestEvent"/>.</summary>
/// <param name="RequestId">The <see cref="HitlRequestEvent.Id"/> answered.</param>
/// <param name="Scope">How far the approval reaches beyond this request.</param>
/// <param name="Remember">The answer stands for later requests of its kind.</param>
public record HitlResponseRequest(bool Approved, string? Reason, string? RequestId = null, string? Scope = null, bool Remember = false)
    : ServerRequest;

/// <summary>The folder the user is in, and what is selected there.</summary>
public record ContextUpdateRequest(string WorkingPath, string[] SelectedItems) : ServerRequest;

/// <summary>End the session and exit.</summary>
public record ShutdownRequest : ServerRequest;
