using Microsoft.Extensions.Logging;

using WebLookup;

namespace DalraDex.Rag.Services;

/// <summary>
/// Site navigation and discovery service.
/// Provides helper methods for robots.txt checking and sitemap parsing.
/// </summary>
public sealed partial class FilerSiteExplorerService
{
    private readonly SiteExplorer _explorer;
    private readonly ILogger<FilerSiteExplorerService> _logger;

    public FilerSiteExplorerService(
        SiteExplorer explorer,
        ILogger<FilerSiteExplorerService> logger)
    {
        _explorer = explorer;
        _logger = logger;
    }

    /// <summary>
    /// Check robots.txt for a site and get rules.
    /// </summary>
    /// <param name="baseUrl">Base URL of the site (e.g., "https://example.com").</param>
    /// <param name="path">Optional path to check if allowed (e.g., "/api/data").</param>
    /// <param name="ct">Cancellation token.</param>
    public async Task<RobotsResult> CheckRobotsAsync(
        string baseUrl,
        string? path = null,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            return new RobotsResult { Success = false, Error = "Base URL cannot be empty." };
        }

        // Strings without a scheme, such as "example.com", are rejected here instead of being
        // guessed at.
        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri))
        {
            return new RobotsResult { Success = false, Error = $"Invalid URL: {baseUrl}" };
        }

        try
        {
            var robots = await _explorer.GetRobotsAsync(uri, ct);

            // Check path if provided
            bool? pathAllowed = null;
            // A null or whitespace path leaves IsPathAllowed null, meaning "not checked" rather
            // than disallowed. PathChecked still echoes the raw argument.
            if (!string.IsNullOrWhiteSpace(path))
            {
                // Rules are matched against the wildcard user-agent group, not any specific
                // crawler name.
                pathAllowed = robots.IsAllowed(path, "*");
            }

            return new RobotsResult
            {
                Success = true,
                BaseUrl = baseUrl,
                PathChecked = path,
                IsPathAllowed = pathAllowed,
                CrawlDelaySeconds = robots.CrawlDelay?.TotalSeconds,
                RuleCount = robots.Rules.Count,
                Rules = robots.Rules.Select(r => new RobotsRuleItem
                {
                    UserAgent = r.UserAgent,
                    Type = r.Type.ToString(),
                    Path = r.Path
                }).ToList(),
                Sitemaps = robots.Sitemaps.ToList()
            };
        }
        catch (Exception ex)
        {
            // Every exception, including cancellation through ct, becomes a failed result, so
            // callers never see a throw from this method.
            LogCheckRobotsFailed(ex, baseUrl);
            return new RobotsResult { Success = false, Error = $"Error checking robots.txt: {ex.Message}" };
        }
    }

    /// <summary>
    /// Get sitemap entries from a site.
    /// </summary>
    /// <param name="url">URL of the sitemap or site. A site root falls back to /sitemap.xml.</param>
    /// <param name="maxEntries">Maximum entries to return. Default: 100.</param>
    /// <param name="ct">Cancellation token.</param>
    public async Task<SitemapResult> GetSitemapAsync(
        string url,
        int maxEntries = 100,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return new SitemapResult { Success = false, Error = "URL cannot be empty." };
        }

        if (!Uri.TryCreate(url, UriKind.Absolute, out var sitemapUri))
        {
            return new SitemapResult { Success = false, Error = $"Invalid URL: {url}" };
        }

        // If URL points to the site root, use the default sitemap location
        if (sitemapUri.AbsolutePath is "/" or "")
        {
            sitemapUri = new Uri(sitemapUri, "/sitemap.xml");
        }

        try
        {
            var entries = await _explorer.GetSitemapAsync(sitemapUri, ct);

            // TotalEntries counts every parsed entry before the cap, so a sitemap of 250 entries
            // with the default cap gives TotalEntries 250 and 100 items. A cap of zero or less
            // returns no items but still reports the full count.
            return new SitemapResult
            {
                Success = true,
                Url = sitemapUri.AbsoluteUri,
                TotalEntries = entries.Count,
                Entries = entries.Take(maxEntries).Select(e => new SitemapEntryItem
                {
                    Url = e.Url,
                    LastModified = e.LastModified,
                    Priority = e.Priority
                }).ToList()
            };
        }
        catch (Exception ex)
        {
            // The log carries the caller's original input, while a successful result reports the
            // resolved sitemap URL.
            LogGetSitemapFailed(ex, url);
            return new SitemapResult { Success = false, Error = $"Error getting sitemap: {ex.Message}" };
        }
    }

    /// <summary>
    /// These partial methods are generated by the LoggerMessage source generator, which is why the
    /// class is partial. The Exception parameter is attached as the log's exception, and url fills
    /// {Url}.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Warning, Message = "Failed to check robots.txt for: {Url}")]
    private partial void LogCheckRobotsFailed(Exception ex, string url);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Failed to get sitemap: {Url}")]
    private partial void LogGetSitemapFailed(Exception ex, string url);
}

/// <summary>
/// Result of robots.txt check.
/// </summary>
public sealed class RobotsResult
{
    /// <summary>Whether the check was successful.</summary>
    public required bool Success { get; init; }

    /// <summary>Base URL checked.</summary>
    public string? BaseUrl { get; init; }

    /// <summary>Path that was checked (if any).</summary>
    public string? PathChecked { get; init; }

    /// <summary>Whether the checked path is allowed.</summary>
    public bool? IsPathAllowed { get; init; }

    /// <summary>Crawl delay in seconds.</summary>
    public double? CrawlDelaySeconds { get; init; }

    /// <summary>Number of rules found.</summary>
    public int RuleCount { get; init; }

    /// <summary>Robots rules.</summary>
    public List<RobotsRuleItem> Rules { get; init; } = [];

    /// <summary>Sitemap URLs referenced in robots.txt.</summary>
    public List<string> Sitemaps { get; init; } = [];

    /// <summary>Error message if not successful.</summary>
    public string? Error { get; init; }
}

/// <summary>
/// Individual robots.txt rule.
/// </summary>
public sealed class RobotsRuleItem
{
    /// <summary>User-agent this rule applies to.</summary>
    public string UserAgent { get; init; } = string.Empty;

    /// <summary>Rule type (Allow/Disallow).</summary>
    public string Type { get; init; } = string.Empty;

    /// <summary>Path pattern.</summary>
    public string Path { get; init; } = string.Empty;
}

/// <summary>
/// Result of sitemap parsing.
/// </summary>
public sealed class SitemapResult
{
    /// <summary>Whether parsing was successful.</summary>
    public required bool Success { get; init; }

    /// <summary>URL of the sitemap parsed.</summary>
    public string? Url { get; init; }

    /// <summary>Total entries found.</summary>
    public int TotalEntries { get; init; }

    /// <summary>Sitemap entries.</summary>
    public List<SitemapEntryItem> Entries { get; init; } = [];

    /// <summary>Error message if not successful.</summary>
    public string? Error { get; init; }
}

/// <summary>
/// Individual sitemap entry.
/// </summary>
public sealed class SitemapEntryItem
{
    /// <summary>URL of the page.</summary>
    public string Url { get; init; } = string.Empty;

    /// <summary>Last modified date.</summary>
    public DateTimeOffset? LastModified { get; init; }

    /// <summary>Priority (0.0-1.0).</summary>
    public double? Priority { get; init; }
}
