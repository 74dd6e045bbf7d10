// A small replacement of the MelnoTro.Providers SDK, which no registry here serves.
using Google.GenAI;
using Google.GenAI.Types;
using IronHive.Abstractions.Messages;
using Microsoft.Extensions.AI;

namespace MelnoTro.Providers.GoogleAI;

public sealed class GoogleAIConfig
{
    public HttpOptions? HttpOptions { get; set; }
    public Dictionary<string, string>? Headers { get; set; }
    public string? ApiKey { get; set; }
    public Func<string?>? ApiKeyResolver { get; set; }
    public TimeSpan ConnectTimeout { get; set; } = TimeSpan.FromSeconds(30);
    public TimeSpan Timeout { get; set; } = TimeSpan.FromMinutes(10);
    public TimeSpan StreamIdleTimeout { get; set; } = TimeSpan.FromMinutes(5);
}

/// <summary>The Google AI wire, through the Google.GenAI package.</summary>
public sealed class GoogleAIMessageGenerator(GoogleAIConfig config) : IMessageGenerator
{
    public IChatClient ForModel(string modelId)
    {
        var http = config.HttpOptions ?? new HttpOptions();
        http.Timeout ??= (int)config.Timeout.TotalMilliseconds;
        if (config.Headers is { Count: > 0 })
        {
            http.Headers ??= new Dictionary<string, string>();
            foreach (var (name, value) in config.Headers)
                http.Headers[name] = value;
        }
        var client = new Client(apiKey: config.ApiKey ?? config.ApiKeyResolver?.Invoke(), httpOptions: http);
        return client.AsIChatClient(modelId);
    }
}
