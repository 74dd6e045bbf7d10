// A small replacement of the SystemHarness package, which no registry here serves. Office documents are read through DocumentFormat.OpenXml.
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;
using DocumentFormat.OpenXml.Packaging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using A = DocumentFormat.OpenXml.Drawing;
using S = DocumentFormat.OpenXml.Spreadsheet;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace SystemHarness.Apps.Office;

/// <summary>A document read as text.</summary>
public sealed record DocumentContent(string Markdown)
{
    public string ToMarkdown() => Markdown;
}

public interface IDocumentReader
{
    Task<DocumentContent> ReadWordAsync(string path, CancellationToken cancellationToken = default);
    Task<DocumentContent> ReadExcelAsync(string path, CancellationToken cancellationToken = default);
    Task<DocumentContent> ReadPowerPointAsync(string path, CancellationToken cancellationToken = default);
}

public interface IHwpReader
{
    Task<DocumentContent> ReadHwpxAsync(string path, CancellationToken cancellationToken = default);
}

public sealed class OpenXmlDocumentReader : IDocumentReader
{
    public Task<DocumentContent> ReadWordAsync(string path, CancellationToken cancellationToken = default)
    {
        using var doc = WordprocessingDocument.Open(path, false);
        var sb = new StringBuilder();
        foreach (var p in doc.MainDocumentPart?.Document?.Body?.Descendants<W.Paragraph>() ?? [])
        {
            var style = p.ParagraphProperties?.ParagraphStyleId?.Val?.Value;
            var level = style is not null && style.StartsWith("Heading", StringComparison.OrdinalIgnoreCase)
                && int.TryParse(style[7..], out var n) ? n : 0;
            sb.AppendLine((level > 0 ? new string('#', level) + " " : "") + p.InnerText);
        }
        return Task.FromResult(new DocumentContent(sb.ToString().Trim()));
    }

    public Task<DocumentContent> ReadExcelAsync(string path, CancellationToken cancellationToken = default)
    {
        using var doc = SpreadsheetDocument.Open(path, false);
        var book = doc.WorkbookPart!;
        var shared = book.SharedStringTablePart?.SharedStringTable?.Elements<S.SharedStringItem>().Select(i => i.InnerText).ToList() ?? [];
        var sb = new StringBuilder();
        foreach (var sheet in book.Workbook?.Sheets?.Elements<S.Sheet>() ?? [])
        {
            sb.AppendLine($"## {sheet.Name}");
            var part = (WorksheetPart)book.GetPartById(sheet.Id!);
            foreach (var row in part.Worksheet?.Descendants<S.Row>() ?? [])
            {
                var cells = row.Elements<S.Cell>().Select(c =>
                    c.DataType?.Value == S.CellValues.SharedString && int.TryParse(c.CellValue?.Text, out var i) && i < shared.Count
                        ? shared[i]
                        : c.InlineString?.InnerText ?? c.CellValue?.Text ?? "");
                sb.AppendLine("| " + string.Join(" | ", cells) + " |");
            }
        }
        return Task.FromResult(new DocumentContent(sb.ToString().Trim()));
    }

    public Task<DocumentContent> ReadPowerPointAsync(string path, CancellationToken cancellationToken = default)
    {
        using var doc = PresentationDocument.Open(path, false);
        var sb = new StringBuilder();
        var number = 0;
        foreach (var slide in doc.PresentationPart?.SlideParts ?? [])
        {
            sb.AppendLine($"## Slide {++number}");
            foreach (var para in slide.Slide?.Descendants<A.Paragraph>() ?? [])
            {
                if (para.InnerText.Length > 0)
                    sb.AppendLine(para.InnerText);
            }
        }
        return Task.FromResult(new DocumentContent(sb.ToString().Trim()));
    }
}

/// <summary>HWPX is a zip of OWPML sections; their paragraph text is read in order.</summary>
public sealed class HwpxReader : IHwpReader
{
    public Task<DocumentContent> ReadHwpxAsync(string path, CancellationToken cancellationToken = default)
    {
        using var zip = ZipFile.OpenRead(path);
        var sb = new StringBuilder();
        foreach (var entry in zip.Entries.Where(e => e.FullName.StartsWith("Contents/section", StringComparison.OrdinalIgnoreCase)).OrderBy(e => e.FullName, StringComparer.Ordinal))
        {
            using var stream = entry.Open();
            foreach (var p in XDocument.Load(stream).Descendants().Where(e => e.Name.LocalName == "p"))
            {
                var text = string.Concat(p.Descendants().Where(e => e.Name.LocalName == "t").Select(t => t.Value));
                if (text.Length > 0)
                    sb.AppendLine(text);
            }
        }
        return Task.FromResult(new DocumentContent(sb.ToString().Trim()));
    }
}

public static class OfficeServiceCollectionExtensions
{
    public static IServiceCollection AddOfficeReaders(this IServiceCollection services)
    {
        services.TryAddSingleton<IDocumentReader, OpenXmlDocumentReader>();
        services.TryAddSingleton<IHwpReader, HwpxReader>();
        return services;
    }
}
