using System.ComponentModel;
using System.Text;
using DalraDex.Agent.Options;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using WebLookup;

namespace DalraDex.Agent.Tools;

/// <summary>Web search through WebLookup's configured engines.</summary>
public sealed class WebSearchTools(WebSearchClient search, IOptions<FilerWebSearchOptions> options, ILogger<WebSearchTools> logger)
{
    [Description("Search the web. Returns titles, URLs and snippets of the top results.")]
    public async Task<string> SearchWeb(
        [Description("What to search for")] string query,
        [Description("How many results (1-20)")] int maxResults = 5,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(query))
            return "Error: give a search query.";
        // Every OperationCanceledException propagates here, whatever its source; other failures
        // become an error string.
        try
        {
            // Math.Max keeps the upper bound at least 1, because Math.Clamp throws when max is
            // below min. Example: MaxResultsPerProvider 5 allows 1–20 results; 0 or less allows
            // exactly 1.
            var results = await search.SearchAsync(query, Math.Clamp(maxResults, 1, Math.Max(1, options.Value.MaxResultsPerProvider * 4)), cancellationToken);
            if (results.Count == 0)
                return $"No web results for '{query}'.";
            var sb = new StringBuilder();
            foreach (var r in results)
                sb.AppendLine($"- {r.Title}\n  {r.Url}" + (string.IsNullOrWhiteSpace(r.Snippet) ? "" : $"\n  {r.Snippet}"));
            return sb.ToString().TrimEnd();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogWarning(ex, "Web search failed");
            return $"Error: web search failed: {ex.Message}";
        }
    }
}
