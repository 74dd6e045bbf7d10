using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace MelnoTro.Providers.Declarations;

/// <summary>
/// Endpoint configuration for one provider.
/// </summary>
public sealed record ProviderDeclaration
{
    public string Id { get; init; } = string.Empty;

    /// <summary>
    /// Unlike ModelDeclaration.Wire this is not nullable, so when omitted it holds 0 rather than
    /// null.
    /// </summary>
    public WireFormat Wire { get; init; }

    public string BaseUrl { get; init; } = string.Empty;

    public string? ApiKey { get; init; }

    /// <summary>
    /// Header carrying the key (e.g. "api-key", "X-Api-Key").
    /// </summary>
    public string? KeyHeader { get; init; }

    /// <summary>
    /// Prefix for bearer-style keys (e.g. "Bearer", "MiniMax-AUTH-MODE identity_token").
    /// </summary>
    public string? KeyScheme { get; init; }

    public IDictionary<string, string>? Headers { get; init; }

    public ServerSettings? Settings { get; init; }

    public IDictionary<string, ModelDeclaration>? Models { get; init; }
}

/// <summary>
/// Protocol the server speaks.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum WireFormat
{
    /// <summary>
    /// Numbering starts at 1, so an unset Wire (0) matches no member. Later members count up from
    /// here, so reordering changes their values.
    /// </summary>
    OpenAIChatCompletions = 1,
    OpenAIResponses,
    Anthropic,
    GoogleAI,
}
