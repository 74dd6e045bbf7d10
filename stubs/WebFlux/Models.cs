// A small replacement of the WebFlux package, which no registry here serves: web pages really fetched and turned into Markdown or text.
namespace WebFlux.Core.Models;

public enum ContentFormat
{
    Markdown,
    Text,
}

public sealed class WebExtractOptions
{
    public TimeSpan Timeout { get; init; } = TimeSpan.FromSeconds(30);

    public ContentFormat Format { get; init; } = ContentFormat.Markdown;

    /// <summary>Leave out navigation, header, footer and aside parts of a page.</summary>
    public bool RemoveBoilerplate { get; init; } = true;

    /// <summary>Characters kept at most; null keeps all.</summary>
    public int? MaxContentLength { get; init; }
}

public sealed class CrawlOptions
{
    public int MaxPages { get; init; } = 20;

    /// <summary>Links followed from the start page at most this deep.</summary>
    public int MaxDepth { get; init; } = 3;

    public WebExtractOptions Extract { get; init; } = new();
}

/// <summary>One fetched page.</summary>
public sealed class WebContent
{
    public required Uri Url { get; init; }

    /// <summary>Where the fetch ended after redirects.</summary>
    public required Uri FinalUrl { get; init; }

    public int StatusCode { get; init; }

    public string? ContentType { get; init; }

    public string? Title { get; init; }

    public string Content { get; init; } = string.Empty;

    public bool IsTruncated { get; init; }

    /// <summary>Absolute http(s) links found on the page.</summary>
    public IReadOnlyList<Uri> Links { get; init; } = [];

    /// <summary>Depth from the crawl's start page (0 for a single fetch).</summary>
    public int Depth { get; init; }
}
