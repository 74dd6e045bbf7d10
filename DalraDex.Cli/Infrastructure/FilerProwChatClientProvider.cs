using DalraDex.Agent.Diagnostics;
using IronHive.Agent.Providers;
using Microsoft.Extensions.AI;

namespace DalraDex.Cli.Infrastructure;

/// <summary>
/// One provider of the IronProw gateway as a chat-client provider: each client it hands out is the gateway pinned
/// to this provider, under the per-call diagnostics and repairs (one stderr line per model call, the empty-answer
/// retry, the tool-call-as-text check and the leaked-markup retry).
/// </summary>
public sealed class FilerProwChatClientProvider(
    IChatClient gateway,
    string providerId,
    string model,
    IDefensiveEventReporter? reporter,
    string logLabel,
    Action<string>? write,
    bool isLocalRoute,
    TurnRouteState? routes) : IChatClientProvider
{
    public string ProviderName => providerId;

    /// <summary>The provider's name in the diagnostics: the host's local proxy is told apart from a real OpenAI slot.</summary>
    public static string LogLabelFor(string providerId, bool openAiIsFilerLocalProxy) =>
        openAiIsFilerLocalProxy && string.Equals(providerId, "openai", StringComparison.OrdinalIgnoreCase)
            ? "local-via-host"
            : providerId;

    public Task<IChatClient> GetChatClientAsync(string? requestedModel, CancellationToken cancellationToken = default)
    {
        // A blank request falls back to the configured model; an empty configured model is passed
        // on as null rather than as an empty id.
        var chosen = string.IsNullOrWhiteSpace(requestedModel) ? model : requestedModel;
        IChatClient client = new ProviderPinnedChatClient(gateway, providerId, string.IsNullOrEmpty(chosen) ? null : chosen, isLocalRoute);
        // Each wrapper encloses the one before, so the leaked-markup retry is outermost and
        // pinning innermost; a retry from an outer wrapper runs back through every wrapper inside
        // it.
        client = new ModelCallObserver(client, logLabel, chosen, write, routes);
        client = new EmptyCompletionRetryClient(client, write);
        client = new ToolCallAsTextObserver(client, reporter, write);
        client = new LeakedToolCallRetryClient(client, reporter, write);
        return Task.FromResult(client);
    }
}
