// A small replacement of the MelnoTro.Providers SDK, which no registry here serves.
using System.ClientModel;
using System.ClientModel.Primitives;
using IronHive.Abstractions.Http;
using IronHive.Abstractions.Messages;
using Microsoft.Extensions.AI;
using OpenAI;

namespace MelnoTro.Providers.OpenAI.Compatible;

/// <summary>Where the system instructions go in a chat-completions request.</summary>
public enum InstructionsPlacement
{
    SystemMessage,
    DeveloperMessage,
}

/// <summary>The request field that carries the output token limit.</summary>
public enum TokenLimitParameter
{
    MaxTokens,
    MaxCompletionTokens,
}

public sealed class OpenAICompatibleConfig
{
    public string BaseUrl { get; set; } = "https://api.openai.com/v1";
    public string Path { get; set; } = string.Empty;
    public string? ApiKey { get; set; }
    public CredentialPlacement ApiKeyPlacement { get; set; } = CredentialPlacement.Bearer;
    public Dictionary<string, string>? Headers { get; set; }
    public TimeSpan ConnectTimeout { get; set; } = TimeSpan.FromSeconds(30);
    public TimeSpan Timeout { get; set; } = TimeSpan.FromMinutes(10);
    public TimeSpan StreamIdleTimeout { get; set; } = TimeSpan.FromMinutes(5);
    public InstructionsPlacement InstructionsPlacement { get; set; }
    public TokenLimitParameter TokenLimitParameter { get; set; }
    public bool CarryImageToolResultsAsUserMessage { get; set; }
}

/// <summary>The OpenAI chat-completions wire, over HTTP to any compatible endpoint.</summary>
public sealed class OpenAICompatibleMessageGenerator(OpenAICompatibleConfig config) : IMessageGenerator
{
    public IChatClient ForModel(string modelId)
    {
        var headers = new Dictionary<string, string>(config.Headers ?? [], StringComparer.OrdinalIgnoreCase);
        var bearer = config.ApiKeyPlacement.UsesAuthorizationHeader && config.ApiKeyPlacement.Scheme == "Bearer";
        if (config.ApiKey is { } key && !bearer)
            headers[config.ApiKeyPlacement.Header] = config.ApiKeyPlacement.FormatValue(key);

        var endpoint = config.BaseUrl.TrimEnd('/') + (string.IsNullOrEmpty(config.Path) ? "" : "/" + config.Path.Trim('/'));
        var options = new OpenAIClientOptions
        {
            Endpoint = new Uri(endpoint),
            Transport = new HttpClientPipelineTransport(ProviderHttp.Create(headers, config.ConnectTimeout, config.Timeout)),
            NetworkTimeout = config.Timeout,
            RetryPolicy = new ClientRetryPolicy(0),
        };
        // Without a bearer key the SDK still wants one; an unused placeholder is dropped by the header above.
        var credential = new ApiKeyCredential(bearer && config.ApiKey is { } k ? k : "unused");
        var client = new global::OpenAI.Chat.ChatClient(modelId, credential, options).AsIChatClient();
        return config.InstructionsPlacement == InstructionsPlacement.SystemMessage ? client : new DeveloperInstructionsClient(client);
    }

    // Sends the system instructions as a developer message.
    private sealed class DeveloperInstructionsClient(IChatClient inner) : DelegatingChatClient(inner)
    {
        public override Task<ChatResponse> GetResponseAsync(IEnumerable<ChatMessage> messages, ChatOptions? options = null, CancellationToken cancellationToken = default)
            => base.GetResponseAsync(Move(messages), options, cancellationToken);

        public override IAsyncEnumerable<ChatResponseUpdate> GetStreamingResponseAsync(IEnumerable<ChatMessage> messages, ChatOptions? options = null, CancellationToken cancellationToken = default)
            => base.GetStreamingResponseAsync(Move(messages), options, cancellationToken);

        private static IEnumerable<ChatMessage> Move(IEnumerable<ChatMessage> messages) =>
            messages.Select(m => m.Role == ChatRole.System ? new ChatMessage(new ChatRole("developer"), m.Contents) : m);
    }
}
