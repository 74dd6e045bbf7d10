using System.Text.Json;

namespace DalraDex.Wire;

/// <summary>What the host's local model route answers when a prompt does not fit the model's context window.</summary>
public static class LocalRouteWire
{
    /// <summary>The error code of an oversized prompt, as OpenAI-compatible clients know it.</summary>
    public const string ContextLengthExceeded = "context_length_exceeded";

    /// <summary>The person-readable message for a prompt of <paramref name="requestTokens"/> tokens and a <paramref name="window"/>-token window.</summary>
    public static string ContextOverflowMessage(int? requestTokens, int window)
        => requestTokens is { } tokens
            ? $"This model's maximum context length is {window} tokens. However, your messages resulted in {tokens} tokens."
            : $"This model's maximum context length is {window} tokens, and the messages do not fit in it.";

    /// <summary>The JSON body of the 400 answer, in the OpenAI error shape.</summary>
    public static string ContextOverflowBody(int? requestTokens, int window)
        => JsonSerializer.Serialize(new
        {
            error = new
            {
                message = ContextOverflowMessage(requestTokens, window),
                type = "invalid_request_error",
                param = "messages",
                code = ContextLengthExceeded,
            },
        });
}
