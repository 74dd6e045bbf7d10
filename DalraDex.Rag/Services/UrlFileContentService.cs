/*
 * Turns a web address, or a shortcut file that holds one, into a local file the vault can
 * memorize. ExtractContentAsync pulls the address out of the shortcut text with one of the two
 * generated regexes and passes it to ExtractFromUrlAsync. That method checks the scheme, asks the
 * injected extractor for Markdown or plain text according to the options, and writes a
 * title-and-source header plus the page content under the web folder. Fetch and write failures of
 * the caught kinds come back as a result with Success false and an Error; caller cancellation and
 * other exceptions propagate.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using DalraDex.Rag.Options;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using WebFlux.Core.Interfaces;
using WebFlux.Core.Models;

namespace DalraDex.Rag.Services;

/// <summary>A fetched web page saved as a file the vault can memorize.</summary>
public sealed class UrlContentResult
{
    /// <summary>
    /// True only when a content file was written; ContentFilePath is set only then.
    /// </summary>
    public bool Success { get; init; }
    public string? ContentFilePath { get; init; }
    public string? Error { get; init; }
    public string? Title { get; init; }
    /// <summary>
    /// The normalized absolute address on success, but the address as passed in on failure.
    /// </summary>
    public string? SourceUrl { get; init; }
}

/// <summary>Fetches a web page and saves its content as a file.</summary>
public interface IUrlContentExtractor
{
    Task<UrlContentResult> ExtractFromUrlAsync(string url, CancellationToken ct = default);
}

/// <summary>
/// Turns a web page, or a URL shortcut file (<c>.url</c>, <c>.webloc</c>), into a Markdown (or text) file
/// under <c>&lt;DataPath&gt;/web/</c>, one per address, which the vault then memorizes.
/// </summary>
public sealed partial class UrlFileContentService : IUrlContentExtractor
{
    private readonly IWebContentExtractor _extractor;
    private readonly FilerUrlFileOptions _options;
    private readonly string _outputDirectory;
    private readonly ILogger<UrlFileContentService> _logger;

    public UrlFileContentService(
        IWebContentExtractor extractor,
        IOptions<FilerUrlFileOptions> options,
        IOptions<FilerRagOptions> ragOptions,
        ILogger<UrlFileContentService> logger)
    {
        _extractor = extractor;
        _options = options.Value;
        // Computed once here, so every saved page lands in the same folder for the life of the
        // service.
        _outputDirectory = Path.Combine(ragOptions.Value.DataPath, "web");
        _logger = logger;
    }

    /// <summary>Whether <paramref name="path"/> is a URL shortcut file.</summary>
    public static bool IsUrlFile(string path)
        => Path.GetExtension(path).ToLowerInvariant() is ".url" or ".webloc";

    /// <summary>Reads the address a shortcut file points at and fetches it.</summary>
    public async Task<UrlContentResult> ExtractContentAsync(string path, CancellationToken ct = default)
    {
        // A missing or unreadable shortcut file throws from here; it is not turned into a failed
        // result.
        var text = await File.ReadAllTextAsync(path, ct).ConfigureAwait(false);
        // Only a .webloc extension selects the plist pattern; .url and any other extension use the
        // INI-style pattern.
        var match = Path.GetExtension(path).Equals(".webloc", StringComparison.OrdinalIgnoreCase)
            ? WeblocUrl().Match(text)
            : InternetShortcutUrl().Match(text);
        if (!match.Success)
            return new UrlContentResult { Success = false, Error = $"No web address found in '{Path.GetFileName(path)}'" };
        // Trimmed because the .webloc capture can carry the whitespace around the address inside
        // the string element.
        return await ExtractFromUrlAsync(match.Groups[1].Value.Trim(), ct).ConfigureAwait(false);
    }

    public async Task<UrlContentResult> ExtractFromUrlAsync(string url, CancellationToken ct = default)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            return new UrlContentResult { Success = false, SourceUrl = url, Error = $"'{url}' is not an http or https address" };

        // Markdown is the default: any OutputFormat other than "Text" in any casing, null
        // included, selects Markdown.
        var markdown = !string.Equals(_options.OutputFormat, "Text", StringComparison.OrdinalIgnoreCase);
        try
        {
            var page = await _extractor.ExtractAsync(uri, new WebExtractOptions
            {
                Timeout = TimeSpan.FromSeconds(_options.TimeoutSeconds),
                Format = markdown ? ContentFormat.Markdown : ContentFormat.Text,
                RemoveBoilerplate = _options.RemoveBoilerplate,
                MaxContentLength = _options.MaxContentLength,
            }, ct).ConfigureAwait(false);
            // Whitespace-only content also counts as a failure; the page title is still passed
            // back.
            if (string.IsNullOrWhiteSpace(page.Content))
                return new UrlContentResult { Success = false, SourceUrl = url, Title = page.Title, Error = $"'{url}' has no readable content" };

            Directory.CreateDirectory(_outputDirectory);
            // The first 8 bytes of the SHA-256 of the absolute URI become 16 lower-case hex
            // characters, so fetching the same address again overwrites the same file.
            var name = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(uri.AbsoluteUri)), 0, 8);
            var file = Path.Combine(_outputDirectory, name + (markdown ? ".md" : ".txt"));
            // Falls back to the host name when the page has no title.
            var header = markdown ? $"# {page.Title ?? uri.Host}\n\nSource: {uri.AbsoluteUri}\n\n" : $"{page.Title ?? uri.Host}\nSource: {uri.AbsoluteUri}\n\n";
            await File.WriteAllTextAsync(file, header + page.Content, ct).ConfigureAwait(false);
            return new UrlContentResult { Success = true, ContentFilePath = file, Title = page.Title, SourceUrl = uri.AbsoluteUri };
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or InvalidOperationException && !ct.IsCancellationRequested)
        {
            // Logged at Warning; the exception message also goes into the returned Error.
            LogFetchFailed(_logger, url, ex);
            return new UrlContentResult { Success = false, SourceUrl = url, Error = $"Could not fetch '{url}': {ex.Message}" };
        }
    }

    /// <summary>
    /// Multiline lets ^ match at each line, so the first line reading "URL=" wins; \S+ stops the
    /// capture at the first whitespace.
    /// </summary>
    [GeneratedRegex(@"^\s*URL\s*=\s*(\S+)", RegexOptions.Multiline | RegexOptions.IgnoreCase)]
    private static partial Regex InternetShortcutUrl();

    /// <summary>
    /// Matches a plist key named URL followed by its string value; the capture runs up to the next
    /// '&lt;'.
    /// </summary>
    [GeneratedRegex(@"<key>\s*URL\s*</key>\s*<string>([^<]+)</string>", RegexOptions.IgnoreCase)]
    private static partial Regex WeblocUrl();

    [LoggerMessage(Level = LogLevel.Warning, Message = "Fetching {Url} failed")]
    private static partial void LogFetchFailed(ILogger logger, string url, Exception ex);
}
