using System.Text.Json;
using System.Text.Json.Serialization;

namespace DalraDex.Wire;

/// <summary>The chat-completion transport vocabulary shared with DalraDex.Host.</summary>
public static class CompletionWire
{
    /// <summary>Shared serializer configuration so both ends read and write
    /// the same wire bytes: camelCase names written, names read
    /// case-insensitively, and null members omitted.</summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>Turn role names carried as the free-form <c>role</c> string on a turn frame.</summary>
    public static class Role
    {
        /// <summary>A user turn.</summary>
        public const string User = "user";

        /// <summary>An assistant turn.</summary>
        public const string Assistant = "assistant";

        /// <summary>A system turn.</summary>
        public const string System = "system";
    }

    /// <summary>
    /// The thinking mode a request names when it disables reasoning. The
    /// values resolve through the local provider's ThinkingMode enum; every
    /// other value leaves the provider default in force.
    /// </summary>
    public static class Thinking
    {
        /// <summary>Reasoning disabled entirely.</summary>
        public const string Off = "off";
    }
}

/// <summary>
/// One chat-completion request, crossing the host/agent channels. Mirrors
/// the host's internal CompletionRequest command, whose transport it
/// serializes field-for-field; the host maps the frame to that command at
/// its handler boundary. One frame type serves both directions: the child
/// sends it to ask, the host sends it for a <c>complete-streaming</c> pull.
/// </summary>
/// <remarks>
/// The record and its sibling frames
/// (<see cref="CompletionImage"/>, <see cref="CompletionTurn"/>) must stay
/// in sync with the deserialization DTOs the other side reads them into.
/// </remarks>
public sealed record CompletionRequest
{
    /// <summary>The prompt being completed.</summary>
    public string Prompt { get; init; } = string.Empty;

    /// <summary>An optional system prompt; null keeps the provider default.</summary>
    public string? SystemPrompt { get; init; }

    /// <summary>The sampling temperature; null keeps the provider default.</summary>
    public double? Temperature { get; init; }

    /// <summary>The token budget; null keeps the provider default.</summary>
    public int? MaxTokens { get; init; }

    /// <summary>Whether to request JSON output; null keeps the provider default.</summary>
    public bool? JsonMode { get; init; }

    /// <summary>
    /// A thinking-mode directive, resolved by the host into the local
    /// provider's ThinkingMode option: <c>off</c> disables reasoning. Null
    /// keeps the provider default, so the wire shape is unchanged for every
    /// caller that does not pin it.
    /// </summary>
    public string? Thinking { get; init; }

    /// <summary>
    /// Images attached to the prompt for a vision chat; null or empty sends none.
    /// </summary>
    public IReadOnlyList<CompletionImage>? Images { get; init; }

    /// <summary>
    /// The multi-turn conversation, in order, when the call carries history.
    /// When present, the consumer replaces <see cref="Prompt"/> and
    /// <see cref="SystemPrompt"/> with this list — the last turn is the user's
    /// latest message, the system turns merge in place as system messages,
    /// and prior assistant/user turns carry multi-turn context. Null or empty
    /// keeps the single-turn wire exactly as before.
    /// </summary>
    public IReadOnlyList<CompletionTurn>? Messages { get; init; }
}
