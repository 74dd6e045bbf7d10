// A small replacement of the MelnoTro.Providers SDK, which no registry here serves.
using System.ClientModel;
using System.ClientModel.Primitives;
using IronHive.Abstractions.Http;
using IronHive.Abstractions.Messages;
using Microsoft.Extensions.AI;
using OpenAI;

namespace MelnoTro.Providers.OpenAI;

public sealed class OpenAIConfig
{
    public string BaseUrl { get; set; } = "https://api.openai.com/v1";
    public string ApiKey { get; set; } = string.Empty;
    public CredentialPlacement ApiKeyPlacement { get; set; } = CredentialPlacement.Bearer;
    public Dictionary<string, string>? Headers { get; set; }
    public int? MaxRetries { get; set; }
    public TimeSpan ConnectTimeout { get; set; } = TimeSpan.FromSeconds(30);
    public TimeSpan Timeout { get; set; } = TimeSpan.FromMinutes(10);
    public TimeSpan StreamIdleTimeout { get; set; } = TimeSpan.FromMinutes(5);
}

/// <summary>The OpenAI Responses wire, through the OpenAI package.</summary>
public sealed class OpenAIMessageGenerator(OpenAIConfig config) : IMessageGenerator
{
    public IChatClient ForModel(string modelId)
    {
        var headers = new Dictionary<string, string>(config.Headers ?? [], StringComparer.OrdinalIgnoreCase);
        var bearer = config.ApiKeyPlacement.UsesAuthorizationHeader && config.ApiKeyPlacement.Scheme == "Bearer";
        if (config.ApiKey.Length > 0 && !bearer)
            headers[config.ApiKeyPlacement.Header] = config.ApiKeyPlacement.FormatValue(config.ApiKey);
        var options = new global::OpenAI.Responses.ResponsesClientOptions
        {
            Endpoint = new Uri(config.BaseUrl),
            Transport = new HttpClientPipelineTransport(ProviderHttp.Create(headers, config.ConnectTimeout, config.Timeout)),
            NetworkTimeout = config.Timeout,
            RetryPolicy = new ClientRetryPolicy(config.MaxRetries ?? 2),
        };
        var credential = new ApiKeyCredential(bearer && config.ApiKey.Length > 0 ? config.ApiKey : "unused");
        return new global::OpenAI.Responses.ResponsesClient(credential, options).AsIChatClient(modelId);
    }
}
