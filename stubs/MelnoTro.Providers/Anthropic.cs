// A small replacement of the MelnoTro.Providers SDK, which no registry here serves.
using Anthropic;
using IronHive.Abstractions.Messages;
using Microsoft.Extensions.AI;

namespace MelnoTro.Providers.Anthropic;

public sealed class AnthropicConfig
{
    public string? BaseUrl { get; set; }
    public Dictionary<string, string>? Headers { get; set; }
    public int? MaxRetries { get; set; }
    public string? ApiKey { get; set; }
    public Func<string?>? ApiKeyResolver { get; set; }
    public TimeSpan ConnectTimeout { get; set; } = TimeSpan.FromSeconds(30);
    public TimeSpan Timeout { get; set; } = TimeSpan.FromMinutes(10);
    public TimeSpan StreamIdleTimeout { get; set; } = TimeSpan.FromMinutes(5);
}

/// <summary>The Anthropic messages wire, through the Anthropic package.</summary>
public sealed class AnthropicMessageGenerator(AnthropicConfig config) : IMessageGenerator
{
    public IChatClient ForModel(string modelId)
    {
        var client = new AnthropicClient
        {
            ApiKey = config.ApiKey ?? config.ApiKeyResolver?.Invoke(),
            HttpClient = ProviderHttp.Create(config.Headers, config.ConnectTimeout, config.Timeout),
            Timeout = config.Timeout,
            MaxRetries = config.MaxRetries ?? 2,
        };
        if (!string.IsNullOrEmpty(config.BaseUrl))
            client = (AnthropicClient)client.WithOptions(o => o with { BaseUrl = config.BaseUrl });
        return client.AsIChatClient(modelId);
    }
}
