using System;
using System.Text.Json.Serialization;
using MelnoTro.Providers.OpenAI.Compatible;

namespace MelnoTro.Providers.Declarations;

/// <summary>
/// Unified view of a protocol's per-server tunables. Knobs not applicable to a protocol are ignored.
/// </summary>
public sealed record ServerSettings
{
    /// <summary>
    /// Every knob is nullable, so an unset value stays null and can be told apart from an explicit
    /// zero.
    /// </summary>
    public TimeSpan? ConnectTimeout { get; init; }

    public TimeSpan? Timeout { get; init; }

    /// <summary>
    /// Stream-idle timeout (OpenAI-compatible protocols only).
    /// </summary>
    public TimeSpan? StreamIdleTimeout { get; init; }

    /// <summary>
    /// Null means unset; 0 is an explicit value, not a default.
    /// </summary>
    public int? MaxRetries { get; init; }

    /// <summary>
    /// Where instructions/system messages are placed in the request (OpenAI-compatible only).
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public InstructionsPlacement? InstructionsPlacement { get; init; }

    /// <summary>
    /// Body field used for the output-token budget (OpenAI-compatible only).
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public TokenLimitParameter? TokenLimitParameter { get; init; }

    /// <summary>
    /// Carry tool-result images as a companion user message (OpenAI-compatible only).
    /// </summary>
    public bool? CarryImageToolResultsAsUserMessage { get; init; }
}
