using System.Text.Json;
using System.Text.Json.Serialization;

namespace MelnoTro.Host.Protocol;

/// <summary>The agent's session is open under <paramref name="SessionId"/>.</summary>
public record SessionStartedEvent(string SessionId) : ServerEvent;

/// <summary>A piece of the answer's text.</summary>
public record TextDeltaEvent(string Content) : ServerEvent;

/// <summary>A piece of the model's reasoning, shown apart from the answer.</summary>
public record ThinkingDeltaEvent(string Content) : ServerEvent;

/// <summary>A note added after the answer, for the reader rather than the model.</summary>
public record AddendumEvent(string Content) : ServerEvent;

/// <summary>A tool call began.</summary>
/// <param name="Tool">The tool's name.</param>
/// <param name="Input">Its arguments, when they arrived whole and as JSON.</param>
/// <param name="Id">The call's id, which its <see cref="ToolEndEvent.CallId"/> repeats.</param>
public record ToolStartEvent(string Tool, JsonElement? Input = null, string? Id = null) : ServerEvent
{
    /// <summary>The call's id, under the name <see cref="ToolEndEvent"/> gives it.</summary>
    [JsonIgnore]
    public string? CallId => Id;
}

/// <summary>A tool call ended.</summary>
/// <param name="Success">The tool did its work without error.</param>
/// <param name="Output">What the tool returned.</param>
/// <param name="CallId">The id its <see cref="ToolStartEvent"/> carried.</param>
public record ToolEndEvent(string Tool, bool Success, string? Output = null, string? CallId = null) : ServerEvent
{
    /// <summary>Why the call was refused, as a snake_case code; <see langword="null"/> when it ran.</summary>
    public string? Refusal { get; init; }

    /// <summary>Figures the tool reported about its run.</summary>
    public IReadOnlyDictionary<string, JsonElement>? Stats { get; init; }
}

/// <summary>The agent asks a person to approve an action before it takes it; answered by <see cref="HitlResponseRequest"/>.</summary>
/// <param name="Id">The request's id, which the answer repeats as its request id.</param>
/// <param name="Action">What the agent wants to do.</param>
/// <param name="Target">What it wants to do it to.</param>
/// <param name="Description">The request in words, for the person.</param>
public record HitlRequestEvent(string Id, string Action, string Target, string Description) : ServerEvent;

/// <summary>The turn is over.</summary>
/// <param name="TotalTokens">Tokens the turn used, when known.</param>
public record TurnEndEvent(long? TotalTokens = null) : ServerEvent
{
    /// <summary>Why the turn stopped, when it did not simply finish (for example <c>cancelled</c>).</summary>
    public string? StopReason { get; init; }
}

/// <summary>The turn failed; <paramref name="Message"/> is for the user.</summary>
public record ErrorEvent(string Message) : ServerEvent
{
    /// <summary>Class of the failure, such as <c>timeout</c> or <c>rate_limit</c>.</summary>
    public string? Code { get; init; }
}

/// <summary>The agent retried a provider or moved to the next one.</summary>
/// <param name="Kind"><c>retry</c>, <c>fallback</c> or <c>exhausted</c>.</param>
/// <param name="ProviderIndex">The provider concerned, counted from zero.</param>
/// <param name="TotalProviders">How many providers the chain has.</param>
/// <param name="Category">Class of the failure that caused it.</param>
/// <param name="Message">The failure in words.</param>
/// <param name="Attempt">The attempt made on this provider.</param>
/// <param name="MaxAttempts">The attempts this provider is given.</param>
public record FallbackServerEvent(
    string Kind, int ProviderIndex, int TotalProviders, string Category, string Message, int Attempt, int MaxAttempts)
    : ServerEvent;
