// A small replacement of the WebLookup package, which no registry here serves: robots.txt and sitemaps, really fetched and parsed.
using System.IO.Compression;
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace WebLookup;

public enum RobotsRuleType
{
    Allow,
    Disallow,
}

public sealed record RobotsRule(string UserAgent, RobotsRuleType Type, string Path);

/// <summary>A site's robots.txt: its rules by user agent, its crawl delay and the sitemaps it names.</summary>
public sealed class RobotsInfo
{
    public IReadOnlyList<RobotsRule> Rules { get; init; } = [];

    public IReadOnlyList<string> Sitemaps { get; init; } = [];

    /// <summary>The crawl delay of the <c>*</c> group (or of the only group).</summary>
    public TimeSpan? CrawlDelay { get; init; }

    /// <summary>
    /// Whether <paramref name="userAgent"/> may fetch <paramref name="path"/>: the rules of the group naming the
    /// agent (else of <c>*</c>) apply, the longest matching path wins, and Allow wins a tie.
    /// </summary>
    public bool IsAllowed(string path, string userAgent)
    {
        if (string.IsNullOrEmpty(path) || path[0] != '/')
        {
            path = "/" + path;
        }
        var agents = Rules.Select(r => r.UserAgent).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var agent = agents.FirstOrDefault(a => a != "*" && userAgent.Contains(a, StringComparison.OrdinalIgnoreCase)) ?? "*";
        RobotsRule? best = null;
        foreach (var rule in Rules.Where(r => r.UserAgent.Equals(agent, StringComparison.OrdinalIgnoreCase)))
        {
            if (Matches(rule.Path, path)
                && (best is null || rule.Path.Length > best.Path.Length
                    || (rule.Path.Length == best.Path.Length && rule.Type == RobotsRuleType.Allow)))
            {
                best = rule;
            }
        }
        return best is null || best.Type == RobotsRuleType.Allow;
    }

    private static bool Matches(string pattern, string path)
    {
        var anchored = pattern.EndsWith('$');
        var body = Regex.Escape(anchored ? pattern[..^1] : pattern).Replace(@"\*", ".*");
        return Regex.IsMatch(path, "^" + body + (anchored ? "$" : string.Empty));
    }
}

public sealed record SitemapEntry(string Url, DateTimeOffset? LastModified, double? Priority);

/// <summary>Fetches and reads robots.txt files and sitemaps.</summary>
public sealed class SiteExplorer
{
    private const int MaxNestedSitemaps = 50;

    private static readonly HttpClient Http = CreateClient();

    /// <summary>Reads <c>/robots.txt</c> of the site of <paramref name="siteUrl"/>; a site without one allows everything.</summary>
    public async Task<RobotsInfo> GetRobotsAsync(Uri siteUrl, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(siteUrl);
        using var response = await Http.GetAsync(new Uri(siteUrl, "/robots.txt"), cancellationToken).ConfigureAwait(false);
        if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.Gone)
        {
            return new RobotsInfo();
        }
        response.EnsureSuccessStatusCode();
        return ParseRobots(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
    }

    internal static RobotsInfo ParseRobots(string text)
    {
        var rules = new List<RobotsRule>();
        var sitemaps = new List<string>();
        var delays = new Dictionary<string, TimeSpan>(StringComparer.OrdinalIgnoreCase);
        var group = new List<string>();
        var groupHasRules = false;
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Split('#', 2)[0].Trim();
            var colon = line.IndexOf(':');
            if (colon <= 0)
            {
                continue;
            }
            var key = line[..colon].Trim().ToLowerInvariant();
            var value = line[(colon + 1)..].Trim();
            switch (key)
            {
                case "user-agent":
                    if (groupHasRules)
                    {
                        group.Clear();
                        groupHasRules = false;
                    }
                    group.Add(value);
                    break;
                case "allow" or "disallow":
                    groupHasRules = true;
                    if (value.Length == 0)
                    {
                        break; // an empty Disallow allows everything
                    }
                    var type = key == "allow" ? RobotsRuleType.Allow : RobotsRuleType.Disallow;
                    rules.AddRange(group.Select(agent => new RobotsRule(agent, type, value)));
                    break;
                case "crawl-delay":
                    groupHasRules = true;
                    if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds) && seconds >= 0)
                    {
                        foreach (var agent in group)
                        {
                            delays[agent] = TimeSpan.FromSeconds(seconds);
                        }
                    }
                    break;
                case "sitemap":
                    sitemaps.Add(value);
                    break;
            }
        }

        TimeSpan? delay = delays.TryGetValue("*", out var star) ? star : delays.Count == 1 ? delays.Values.First() : null;
        return new RobotsInfo { Rules = rules, Sitemaps = sitemaps, CrawlDelay = delay };
    }

    /// <summary>Reads a sitemap (gzipped or not); a sitemap index is followed to the sitemaps it lists.</summary>
    public async Task<IReadOnlyList<SitemapEntry>> GetSitemapAsync(Uri sitemapUrl, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(sitemapUrl);
        var entries = new List<SitemapEntry>();
        var pending = new Queue<Uri>([sitemapUrl]);
        var visited = new HashSet<Uri>();
        while (pending.TryDequeue(out var url) && visited.Count <= MaxNestedSitemaps)
        {
            if (!visited.Add(url))
            {
                continue;
            }
            var root = await LoadXmlAsync(url, cancellationToken).ConfigureAwait(false);
            if (root.Name.LocalName == "sitemapindex")
            {
                foreach (var loc in Children(root, "sitemap").Select(s => Child(s, "loc")))
                {
                    if (Uri.TryCreate(url, loc, out var child))
                    {
                        pending.Enqueue(child);
                    }
                }
                continue;
            }
            foreach (var item in Children(root, "url"))
            {
                if (Child(item, "loc") is not { Length: > 0 } loc)
                {
                    continue;
                }
                DateTimeOffset? lastModified = DateTimeOffset.TryParse(
                    Child(item, "lastmod"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var lm) ? lm : null;
                double? priority = double.TryParse(
                    Child(item, "priority"), NumberStyles.Float, CultureInfo.InvariantCulture, out var p) ? p : null;
                entries.Add(new SitemapEntry(loc, lastModified, priority));
            }
        }
        return entries;
    }

    private static async Task<XElement> LoadXmlAsync(Uri url, CancellationToken ct)
    {
        using var response = await Http.GetAsync(url, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var bytes = await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
        Stream stream = new MemoryStream(bytes);
        if (bytes.Length > 2 && bytes[0] == 0x1F && bytes[1] == 0x8B)
        {
            stream = new GZipStream(stream, CompressionMode.Decompress);
        }
        await using (stream)
        {
            return (await XDocument.LoadAsync(stream, LoadOptions.None, ct).ConfigureAwait(false)).Root
                ?? throw new InvalidDataException($"{url} holds no XML.");
        }
    }

    private static IEnumerable<XElement> Children(XElement parent, string name)
        => parent.Elements().Where(e => e.Name.LocalName == name);

    private static string? Child(XElement parent, string name)
        => Children(parent, name).FirstOrDefault()?.Value.Trim();

    private static HttpClient CreateClient()
    {
        var client = new HttpClient(new SocketsHttpHandler { AutomaticDecompression = DecompressionMethods.All })
        {
            Timeout = TimeSpan.FromSeconds(30),
        };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("WebLookup/1.0");
        return client;
    }
}
