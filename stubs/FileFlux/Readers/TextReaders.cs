// A small replacement of the FileFlux package, which no registry here serves: only the members Filer calls.
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using FileFlux.Core;
using Microsoft.Extensions.DependencyInjection;

namespace FileFlux.Readers;

/// <summary>Plain text and markdown, read as they are (UTF-8 unless a byte-order mark says otherwise).</summary>
internal sealed class TextDocumentReader : IDocumentReader
{
    public IEnumerable<string> SupportedExtensions { get; } = [".txt", ".text", ".md", ".markdown", ".log"];

    public Task<string> ReadAsync(string filePath, CancellationToken cancellationToken = default)
        => File.ReadAllTextAsync(filePath, cancellationToken);
}

/// <summary>HTML to markdown: headings, paragraphs, list items and line breaks kept; scripts, styles and tags dropped.</summary>
internal sealed partial class HtmlDocumentReader : IDocumentReader
{
    public IEnumerable<string> SupportedExtensions { get; } = [".html", ".htm"];

    public async Task<string> ReadAsync(string filePath, CancellationToken cancellationToken = default)
        => ToMarkdown(await File.ReadAllTextAsync(filePath, cancellationToken));

    internal static string ToMarkdown(string html)
    {
        var text = Dropped().Replace(html, "");
        text = Heading().Replace(text, m => "\n\n" + new string('#', m.Groups[1].Value[0] - '0') + " " + m.Groups[2].Value.Trim() + "\n\n");
        text = ListItem().Replace(text, "\n- ");
        text = LineBreak().Replace(text, "\n");
        text = Block().Replace(text, "\n\n");
        text = Tag().Replace(text, "");
        text = WebUtility.HtmlDecode(text);
        text = Spaces().Replace(text, " ");
        text = string.Join('\n', text.Split('\n').Select(l => l.Trim()));
        return BlankLines().Replace(text, "\n\n").Trim();
    }

    [GeneratedRegex(@"<(script|style|head|noscript)\b[^>]*>.*?</\1\s*>|<!--.*?-->", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex Dropped();

    [GeneratedRegex(@"<h([1-6])\b[^>]*>(.*?)</h\1\s*>", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex Heading();

    [GeneratedRegex(@"<li\b[^>]*>", RegexOptions.IgnoreCase)]
    private static partial Regex ListItem();

    [GeneratedRegex(@"<br\s*/?>", RegexOptions.IgnoreCase)]
    private static partial Regex LineBreak();

    [GeneratedRegex(@"</?(p|div|section|article|ul|ol|table|tr|blockquote|pre|header|footer|main|nav)\b[^>]*>", RegexOptions.IgnoreCase)]
    private static partial Regex Block();

    [GeneratedRegex(@"<[^>]+>")]
    private static partial Regex Tag();

    [GeneratedRegex(@"[ \t\u00A0]+")]
    private static partial Regex Spaces();

    [GeneratedRegex(@"\n{3,}")]
    private static partial Regex BlankLines();
}

/// <summary>CSV and TSV as one markdown table, the first row as its header.</summary>
internal sealed class CsvDocumentReader : IDocumentReader
{
    public IEnumerable<string> SupportedExtensions { get; } = [".csv", ".tsv"];

    public async Task<string> ReadAsync(string filePath, CancellationToken cancellationToken = default)
    {
        var separator = string.Equals(Path.GetExtension(filePath), ".tsv", StringComparison.OrdinalIgnoreCase) ? '\t' : ',';
        var rows = ParseRows(await File.ReadAllTextAsync(filePath, cancellationToken), separator);
        if (rows.Count == 0)
        {
            return string.Empty;
        }

        var width = rows.Max(r => r.Count);
        var sb = new StringBuilder();
        for (var i = 0; i < rows.Count; i++)
        {
            var cells = rows[i].Concat(Enumerable.Repeat("", width - rows[i].Count))
                .Select(c => c.Replace("|", "\\|").Replace('\n', ' ').Trim());
            sb.Append("| ").AppendJoin(" | ", cells).Append(" |\n");
            if (i == 0)
            {
                sb.Append('|').Append(string.Concat(Enumerable.Repeat(" --- |", width))).Append('\n');
            }
        }
        return sb.ToString();
    }

    /// <summary>RFC 4180 rows: quoted fields may hold separators, doubled quotes and line breaks.</summary>
    internal static List<List<string>> ParseRows(string text, char separator)
    {
        var rows = new List<List<string>>();
        var row = new List<string>();
        var field = new StringBuilder();
        var quoted = false;
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (quoted)
            {
                if (c == '"' && i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; }
                else if (c == '"') quoted = false;
                else field.Append(c);
            }
            else if (c == '"') quoted = true;
            else if (c == separator) { row.Add(field.ToString()); field.Clear(); }
            else if (c == '\n' || c == '\r')
            {
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                row.Add(field.ToString()); field.Clear();
                if (row.Any(f => f.Length > 0)) rows.Add(row);
                row = [];
            }
            else field.Append(c);
        }
        row.Add(field.ToString());
        if (row.Any(f => f.Length > 0)) rows.Add(row);
        return rows;
    }
}

/// <summary>JSON, indented so that each value stands on its own line; text that does not parse is kept as it is.</summary>
internal sealed class JsonDocumentReader : IDocumentReader
{
    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public IEnumerable<string> SupportedExtensions { get; } = [".json"];

    public async Task<string> ReadAsync(string filePath, CancellationToken cancellationToken = default)
    {
        var text = await File.ReadAllTextAsync(filePath, cancellationToken);
        try
        {
            using var document = JsonDocument.Parse(text, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
            return JsonSerializer.Serialize(document.RootElement, Indented);
        }
        catch (JsonException)
        {
            return text;
        }
    }
}

/// <summary>Images through the registered <see cref="IImageToTextService"/>.</summary>
internal sealed class ImageDocumentReader(IServiceProvider services) : IDocumentReader
{
    public IEnumerable<string> SupportedExtensions { get; } = [".png", ".jpg", ".jpeg", ".bmp", ".gif", ".webp", ".tif", ".tiff"];

    public async Task<string> ReadAsync(string filePath, CancellationToken cancellationToken = default)
    {
        var service = services.GetRequiredService<IImageToTextService>();
        var result = await service.ExtractTextAsync(await File.ReadAllBytesAsync(filePath, cancellationToken), cancellationToken);
        if (result.ErrorMessage is not null)
        {
            throw new InvalidOperationException($"Image text extraction failed for '{Path.GetFileName(filePath)}': {result.ErrorMessage}");
        }
        return result.ExtractedText ?? string.Empty;
    }
}
