using System.ComponentModel;
using System.Text;
using DalraDex.Agent.Options;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using WebFlux.Core.Interfaces;
using WebFlux.Core.Models;

namespace DalraDex.Agent.Tools;

/// <summary>Fetching web pages as Markdown, and crawling a site, through WebFlux.</summary>
public sealed class WebContentTools(IWebContentExtractor extractor, IOptions<FilerWebContentOptions> options, ILogger<WebContentTools> logger)
{
    private readonly FilerWebContentOptions _options = options.Value;

    /// <summary>
    /// A new instance is built on every read. The timeout is whole seconds from TimeoutSeconds, and
    /// extracted content is capped at MaxTextLength.
    /// </summary>
    private WebExtractOptions Extract => new()
    {
        Timeout = TimeSpan.FromSeconds(_options.TimeoutSeconds),
        MaxContentLength = _options.MaxTextLength,
    };

    [Description("Fetch a web page and return its main content as Markdown.")]
    public async Task<string> FetchWebPage(
        [Description("The page's http(s) URL")] string url,
        CancellationToken cancellationToken = default)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            return $"Error: '{url}' is not an http(s) URL.";
        // The filter lets an OperationCanceledException propagate only when the caller's token is
        // cancelled. Any other failure, including a cancellation from another source, comes back
        // as an error string.
        try
        {
            var page = await extractor.ExtractAsync(uri, Extract, cancellationToken);
            return Format(page);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            logger.LogWarning(ex, "Fetching {Url} failed", url);
            return $"Error: could not fetch {url}: {ex.Message}";
        }
    }

    [Description("Crawl a website from a start URL, following its links, and return each page's content as Markdown.")]
    public async Task<string> CrawlWebsite(
        [Description("The start URL")] string url,
        [Description("Most pages to fetch")] int maxPages = 10,
        [Description("Most link steps from the start page")] int maxDepth = 2,
        CancellationToken cancellationToken = default)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            return $"Error: '{url}' is not an http(s) URL.";
        // Math.Clamp throws when its max is below its min, so MaxCrawlPages must be at least 1 and
        // MaxCrawlDepth at least 0; this runs outside the try. Example: maxPages 50 with
        // MaxCrawlPages 20 gives 20.
        var crawl = new CrawlOptions
        {
            MaxPages = Math.Clamp(maxPages, 1, _options.MaxCrawlPages),
            MaxDepth = Math.Clamp(maxDepth, 0, _options.MaxCrawlDepth),
            Extract = Extract,
        };
        var sb = new StringBuilder();
        var count = 0;
        // When the crawl fails partway, pages already streamed stay in the output and the error
        // line follows them.
        try
        {
            await foreach (var page in extractor.CrawlAsync(uri, crawl, cancellationToken))
            {
                count++;
                sb.AppendLine(Format(page)).AppendLine();
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            logger.LogWarning(ex, "Crawling {Url} failed", url);
            sb.AppendLine($"Error: the crawl stopped: {ex.Message}");
        }
        // The fallback message appears only when nothing was written, so a crawl that failed
        // before its first page returns its error line instead.
        return count == 0 && sb.Length == 0 ? $"No pages could be fetched from {url}." : sb.ToString().TrimEnd();
    }

    private static string Format(WebContent page) =>
        $"# {page.Title ?? page.FinalUrl.ToString()}\nURL: {page.FinalUrl}\n\n{page.Content}" + (page.IsTruncated ? "\n[... truncated]" : "");
}
