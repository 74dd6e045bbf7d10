/*
 * Gives an agent two text-returning tools, one for reading a site's robots.txt and one for its
 * sitemap, and describes each tool and its parameters through Description attributes. Each method
 * checks that the input is an absolute URL, asks the shared SiteExplorer for parsed data, and
 * builds a report with a StringBuilder. Invalid input and any exception come back as strings
 * starting with "Error", so callers never see a throw. Failures are also logged as warnings
 * through source-generated logger methods.
 */
using System.ComponentModel;
using System.Globalization;
using System.Text;
using DalraDex.Agent.Options;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using WebLookup;

namespace DalraDex.Agent.Tools;

/// <summary>
/// Ethical web crawling and discovery tools using SiteExplorer (robots.txt, sitemaps).
/// </summary>
public sealed partial class SiteExplorerTools
{
    private readonly SiteExplorer _explorer;
    /// <summary>
    /// Read once at construction. Only MaxSitemapEntries is used, to cap how many sitemap rows are
    /// printed.
    /// </summary>
    private readonly FilerSiteExplorerOptions _options;
    private readonly ILogger<SiteExplorerTools> _logger;

    public SiteExplorerTools(
        SiteExplorer explorer,
        IOptions<FilerSiteExplorerOptions> options,
        ILogger<SiteExplorerTools> logger)
    {
        _explorer = explorer;
        _options = options.Value;
        _logger = logger;
    }

    [Description("Check a website's robots.txt to see which paths are allowed or disallowed for crawling. Useful for ethical web crawling — always check robots.txt before scraping a site. Optionally check if a specific path is allowed.")]
    public async Task<string> CheckRobots(
        [Description("Base URL of the website (e.g., https://example.com)")] string baseUrl,
        [Description("Optional path to check if allowed (e.g., /news/articles). If omitted, shows all rules.")] string? path = null,
        CancellationToken cancellationToken = default)
    {
        // Blank input is caught here, and text without a scheme fails the absolute-URI parse
        // below. Both cases return an error string instead of calling the explorer.
        if (string.IsNullOrWhiteSpace(baseUrl))
            return "Error: Base URL cannot be empty.";

        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri))
            return $"Error: Invalid URL: {baseUrl}";

        try
        {
            var robotsInfo = await _explorer.GetRobotsAsync(uri, cancellationToken);

            var sb = new StringBuilder();
            sb.AppendLine(CultureInfo.InvariantCulture, $"robots.txt for {uri.Host}:");
            sb.AppendLine();

            // Check specific path if provided
            if (!string.IsNullOrWhiteSpace(path))
            {
                // The path is tested only against rules for the wildcard user agent "*", not
                // against any named crawler.
                var isAllowed = robotsInfo.IsAllowed(path, "*");
                sb.AppendLine(CultureInfo.InvariantCulture, $"Path '{path}': {(isAllowed ? "ALLOWED" : "DISALLOWED")}");
                sb.AppendLine();
            }

            // Show crawl delay
            if (robotsInfo.CrawlDelay.HasValue)
            {
                // The delay is printed in whole or fractional seconds, so a 10-second delay shows
                // as "Crawl-Delay: 10s".
                sb.AppendLine(CultureInfo.InvariantCulture, $"Crawl-Delay: {robotsInfo.CrawlDelay.Value.TotalSeconds}s");
                sb.AppendLine();
            }

            // Show rules
            if (robotsInfo.Rules.Count > 0)
            {
                sb.AppendLine("Rules:");
                foreach (var rule in robotsInfo.Rules)
                {
                    sb.AppendLine(CultureInfo.InvariantCulture, $"  [{rule.UserAgent}] {rule.Type}: {rule.Path}");
                }
                sb.AppendLine();
            }
            else
            {
                // With no rules parsed, the report treats every path as allowed.
                sb.AppendLine("No specific rules found (all paths allowed).");
                sb.AppendLine();
            }

            // Show sitemaps
            if (robotsInfo.Sitemaps.Count > 0)
            {
                sb.AppendLine("Declared sitemaps:");
                foreach (var sitemap in robotsInfo.Sitemaps)
                {
                    sb.AppendLine(CultureInfo.InvariantCulture, $"  {sitemap}");
                }
            }

            // TrimEnd drops the blank line that follows the last section.
            return sb.ToString().TrimEnd();
        }
        catch (Exception ex)
        {
            // Any failure from fetching or parsing is logged with the caller's original string,
            // and only the exception message reaches the tool output.
            LogCheckRobotsFailed(ex, baseUrl);
            return $"Error checking robots.txt: {ex.Message}";
        }
    }

    [Description("Get the sitemap of a website to discover its pages and structure. Returns URLs, last modified dates, and priorities from the sitemap. Useful for understanding site structure before crawling or analyzing content.")]
    public async Task<string> GetSitemap(
        [Description("URL of the sitemap (e.g., https://example.com/sitemap.xml). If a base URL is given, /sitemap.xml is appended automatically.")] string url,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(url))
            return "Error: URL cannot be empty.";

        if (!Uri.TryCreate(url, UriKind.Absolute, out var sitemapUri))
            return $"Error: Invalid URL: {url}";

        // If it's a base URL (no path or "/"), append /sitemap.xml
        if (sitemapUri.AbsolutePath is "/" or "")
            sitemapUri = new Uri(sitemapUri, "/sitemap.xml");

        try
        {
            var entries = await _explorer.GetSitemapAsync(sitemapUri, cancellationToken);

            // An empty sitemap returns a short message instead of a table with only a header.
            if (entries.Count == 0)
                return $"No sitemap entries found at {sitemapUri}";

            var sb = new StringBuilder();
            // The header always shows the total entry count. For example, with 500 entries and a
            // cap of 100 it reads "(500 entries, showing first 100)".
            sb.AppendLine(CultureInfo.InvariantCulture, $"Sitemap: {sitemapUri} ({entries.Count} entries{(entries.Count > _options.MaxSitemapEntries ? $", showing first {_options.MaxSitemapEntries}" : "")})");
            sb.AppendLine();
            // The output is a Markdown table with one row per shown entry.
            sb.AppendLine("| URL | Last Modified | Priority |");
            sb.AppendLine("|-----|---------------|----------|");

            foreach (var entry in entries.Take(_options.MaxSitemapEntries))
            {
                // Missing dates and priorities are shown as "-". Dates are printed as yyyy-MM-dd,
                // and a priority of 1 prints as "1.0" because of the F1 format.
                var lastMod = entry.LastModified?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "-";
                var priority = entry.Priority?.ToString("F1", CultureInfo.InvariantCulture) ?? "-";
                sb.AppendLine(CultureInfo.InvariantCulture, $"| {entry.Url} | {lastMod} | {priority} |");
            }

            return sb.ToString().TrimEnd();
        }
        catch (Exception ex)
        {
            LogGetSitemapFailed(ex, url);
            return $"Error getting sitemap: {ex.Message}";
        }
    }

    /// <summary>
    /// The logging code is generated from these attributes. Both methods log at Warning level with
    /// the exception attached and the URL as a named placeholder.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Warning, Message = "Failed to check robots.txt for: {Url}")]
    private partial void LogCheckRobotsFailed(Exception ex, string url);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Failed to get sitemap: {Url}")]
    private partial void LogGetSitemapFailed(Exception ex, string url);
}
