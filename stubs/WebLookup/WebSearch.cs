// A small replacement of the WebLookup package, which no registry here serves. There is no search engine here: web search names its configured providers and says so.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace WebLookup;

public sealed record WebSearchResult(string Title, string Url, string? Snippet, string Provider);

/// <summary>Web search over the providers the builder named. No search engine is reachable from this build.</summary>
public sealed class WebSearchClient
{
    public WebSearchClient(IReadOnlyList<string> providers)
    {
        Providers = providers;
    }

    /// <summary>The configured provider names, in the order they were added.</summary>
    public IReadOnlyList<string> Providers { get; }

    /// <exception cref="NotSupportedException">Always: this replacement has no search engine to ask.</exception>
    public Task<IReadOnlyList<WebSearchResult>> SearchAsync(string query, int maxResults = 10, CancellationToken cancellationToken = default)
        => throw new NotSupportedException(
            "Web search is not available: this build has no web search engine"
            + (Providers.Count > 0 ? $" (configured: {string.Join(", ", Providers)})." : "."));
}

public sealed class WebLookupBuilder
{
    internal List<string> Providers { get; } = [];

    public WebLookupBuilder AddDuckDuckGo(string? region = null)
    {
        Providers.Add(region is null ? "duckduckgo" : $"duckduckgo ({region})");
        return this;
    }

    public WebLookupBuilder AddTavily(string apiKey)
    {
        Providers.Add("tavily");
        return this;
    }

    public WebLookupBuilder AddSearchApi(string apiKey, string engine)
    {
        Providers.Add($"searchapi ({engine})");
        return this;
    }

    public WebLookupBuilder AddGoogle(Action<GoogleSearchBuilder> configure)
    {
        var google = new GoogleSearchBuilder();
        configure(google);
        Providers.AddRange(google.Engines.Select(cx => $"google ({cx})"));
        return this;
    }

    public WebLookupBuilder AddMojeek(string apiKey)
    {
        Providers.Add("mojeek");
        return this;
    }
}

public sealed class GoogleSearchBuilder
{
    internal List<string> Engines { get; } = [];

    public GoogleSearchBuilder AddEngine(string apiKey, string cx)
    {
        Engines.Add(cx);
        return this;
    }
}

public static class ServiceCollectionExtensions
{
    /// <summary>Registers <see cref="WebSearchClient"/> with the configured providers, and <see cref="SiteExplorer"/>.</summary>
    public static IServiceCollection AddWebLookup(this IServiceCollection services, Action<WebLookupBuilder> configure)
    {
        var builder = new WebLookupBuilder();
        configure(builder);
        services.TryAddSingleton(new WebSearchClient(builder.Providers.ToArray()));
        services.TryAddSingleton<SiteExplorer>();
        return services;
    }
}
