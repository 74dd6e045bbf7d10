// A small replacement of the IronProw packages, which no registry here serves.
using System.Runtime.CompilerServices;
using IronHive.Abstractions.Http;
using IronHive.Extensions.AI;
using IronProw.Core;
using MelnoTro.Providers.Anthropic;
using MelnoTro.Providers.GoogleAI;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.DependencyInjection;

namespace IronProw.Core
{
    public enum ProviderKind
    {
        SelfHosted,
        Cloud,
        Local,
    }

    public enum ProwTransitionKind
    {
        Retry,
        Fallback,
        Exhausted,
        Skipped,
    }

    /// <summary>One step of the gateway's routing: a retry, a move to the next provider, or the end of the chain.</summary>
    public sealed record ProwTransition(
        ProwTransitionKind Kind, string ProviderId, int ProviderIndex, int TotalProviders,
        ErrorClassification Category, int Attempt, Exception? Error);

    public sealed class ResilienceOptions
    {
        public int MaxRetries { get; set; } = 2;
        public TimeSpan BaseDelay { get; set; } = TimeSpan.FromSeconds(1);
    }

    public sealed class ProwOptions
    {
        public bool EnableFallback { get; set; } = true;
        public ResilienceOptions Resilience { get; set; } = new();
        public Action<ProwTransition>? OnTransition { get; set; }
    }

    /// <summary>Orders the providers for one call (indexes into the priority-ordered list).</summary>
    public interface IProviderSelector
    {
        IReadOnlyList<int> Order(IReadOnlyList<string> providerIds, IEnumerable<ChatMessage> messages, ChatOptions? options);
    }

    public sealed record ProwProvider(string Id, ProviderKind Kind, int Priority, Func<IServiceProvider, IChatClient> Create);

    public static class ProwRouting
    {
        /// <summary>The <see cref="ChatOptions.AdditionalProperties"/> key naming the provider a call starts on.</summary>
        public const string ProviderKey = "ironprow.provider";
    }

    public sealed class ProwBuilder(IServiceCollection services)
    {
        internal List<ProwProvider> Providers { get; } = [];
        internal ProwOptions Options { get; } = new();

        public IServiceCollection Services => services;

        public ProwBuilder AddProvider(string id, ProviderKind kind, int priority, Func<IServiceProvider, IChatClient> create)
        {
            Providers.Add(new ProwProvider(id, kind, priority, create));
            return this;
        }

        public ProwBuilder Configure(Action<ProwOptions> configure)
        {
            configure(Options);
            return this;
        }
    }

    /// <summary>The gateway: the call goes to the first provider (the pinned one, else by priority); a failure is
    /// retried with backoff while it is transient, then the next provider is tried.</summary>
    public sealed class ProwGateway(IReadOnlyList<(string Id, IChatClient Client)> providers, ProwOptions options,
        IErrorClassifier? classifier, IProviderSelector? selector) : IChatClient
    {
        private IEnumerable<int> Order(IEnumerable<ChatMessage> messages, ChatOptions? chatOptions)
        {
            var ids = providers.Select(p => p.Id).ToList();
            var order = selector?.Order(ids, messages, chatOptions) ?? Enumerable.Range(0, ids.Count).ToList();
            if (chatOptions?.AdditionalProperties?.TryGetValue(ProwRouting.ProviderKey, out var pinned) == true
                && ids.FindIndex(id => string.Equals(id, pinned as string, StringComparison.OrdinalIgnoreCase)) is var i and >= 0)
                order = [i, .. order.Where(o => o != i)];
            return options.EnableFallback ? order : order.Take(1);
        }

        private bool Retryable(ErrorClassification c) => c is ErrorClassification.Transient or ErrorClassification.RateLimit or ErrorClassification.Timeout;

        private async Task<(bool Retry, bool Next)> FailedAsync(Exception ex, int index, int position, int total, int attempt, CancellationToken ct)
        {
            var category = classifier?.Classify(ex) ?? ErrorClassification.Unknown;
            if (Retryable(category) && attempt < options.Resilience.MaxRetries)
            {
                options.OnTransition?.Invoke(new(ProwTransitionKind.Retry, providers[index].Id, index, total, category, attempt + 1, ex));
                await Task.Delay(options.Resilience.BaseDelay * Math.Pow(2, attempt), ct);
                return (true, false);
            }
            var last = position == total - 1;
            options.OnTransition?.Invoke(new(last ? ProwTransitionKind.Exhausted : ProwTransitionKind.Fallback, providers[index].Id, index, total, category, attempt + 1, ex));
            return (false, !last);
        }

        public async Task<ChatResponse> GetResponseAsync(IEnumerable<ChatMessage> messages, ChatOptions? chatOptions = null, CancellationToken cancellationToken = default)
        {
            var list = messages.ToList();
            var order = Order(list, chatOptions).ToList();
            for (var position = 0; position < order.Count; position++)
            {
                for (var attempt = 0; ; attempt++)
                {
                    try
                    {
                        var response = await providers[order[position]].Client.GetResponseAsync(list, chatOptions, cancellationToken);
                        if (position > 0)
                            (response.AdditionalProperties ??= [])["filer.rerouted-from"] = providers[order[0]].Id;
                        return response;
                    }
                    catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
                    {
                        var (retry, next) = await FailedAsync(ex, order[position], position, order.Count, attempt, cancellationToken);
                        if (retry) continue;
                        if (next) break;
                        throw;
                    }
                }
            }
            throw new InvalidOperationException("No LLM provider is configured.");
        }

        public async IAsyncEnumerable<ChatResponseUpdate> GetStreamingResponseAsync(IEnumerable<ChatMessage> messages, ChatOptions? chatOptions = null,
            [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            var list = messages.ToList();
            var order = Order(list, chatOptions).ToList();
            for (var position = 0; position < order.Count; position++)
            {
                for (var attempt = 0; ; attempt++)
                {
                    // Only a failure before the first update can move the call: after it, the caller has text.
                    var started = false;
                    Exception? failure = null;
                    await using var e = providers[order[position]].Client.GetStreamingResponseAsync(list, chatOptions, cancellationToken).GetAsyncEnumerator(cancellationToken);
                    while (true)
                    {
                        try
                        {
                            if (!await e.MoveNextAsync())
                                break;
                        }
                        catch (Exception ex) when (!started && !cancellationToken.IsCancellationRequested)
                        {
                            failure = ex;
                            break;
                        }
                        started = true;
                        yield return e.Current;
                    }
                    if (failure is null)
                        yield break;
                    var (retry, next) = await FailedAsync(failure, order[position], position, order.Count, attempt, cancellationToken);
                    if (retry) continue;
                    if (next) break;
                    throw failure;
                }
            }
        }

        public object? GetService(Type serviceType, object? serviceKey = null) =>
            serviceType.IsInstanceOfType(this) ? this : providers.Select(p => p.Client.GetService(serviceType, serviceKey)).FirstOrDefault(s => s is not null);

        public void Dispose()
        {
            foreach (var (_, client) in providers)
                client.Dispose();
        }
    }

    public static class ProwServiceCollectionExtensions
    {
        /// <summary>Registers the gateway as the <see cref="IChatClient"/>; providers are added on the builder.</summary>
        public static ProwBuilder AddIronProw(this IServiceCollection services)
        {
            var builder = new ProwBuilder(services);
            services.AddSingleton<IChatClient>(sp => new ProwGateway(
                builder.Providers.OrderByDescending(p => p.Priority).Select(p => (p.Id, p.Create(sp))).ToList(),
                builder.Options, sp.GetService<IErrorClassifier>(), sp.GetService<IProviderSelector>()));
            return builder;
        }
    }
}

namespace IronProw.IronHive
{
    /// <summary>Reads the failure class from the errors the provider SDKs throw.</summary>
    public sealed class IronHiveHttpFailureReader : IHttpFailureReader
    {
        public ErrorClassification? Read(Exception exception) => exception switch
        {
            global::IronHive.Abstractions.Exceptions.ContextOverflowException => ErrorClassification.ContextOverflow,
            global::IronHive.Abstractions.Exceptions.ProviderResponseException => ErrorClassification.Transient,
            _ => null,
        };
    }

    public static class ProwIronHiveExtensions
    {
        public static ProwBuilder AddIronHiveAnthropic(this ProwBuilder builder, string id, int priority, string model, Action<AnthropicConfig> configure)
            => builder.AddProvider(id, ProviderKind.Cloud, priority, _ =>
            {
                var config = new AnthropicConfig();
                configure(config);
                return new AnthropicMessageGenerator(config).AsChatClient(model, id);
            });

        public static ProwBuilder AddIronHiveGoogleAI(this ProwBuilder builder, string id, int priority, string model, Action<GoogleAIConfig> configure)
            => builder.AddProvider(id, ProviderKind.Cloud, priority, _ =>
            {
                var config = new GoogleAIConfig();
                configure(config);
                return new GoogleAIMessageGenerator(config).AsChatClient(model, id);
            });
    }
}
