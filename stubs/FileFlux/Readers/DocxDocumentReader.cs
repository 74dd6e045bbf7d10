// A small replacement of the FileFlux package, which no registry here serves: only the members Filer calls.
using System.Text;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using FileFlux.Core;

namespace FileFlux.Readers;

/// <summary>
/// Word documents (OpenXml) to markdown: heading styles become '#' headings, list paragraphs
/// '- ' items, tables markdown tables. An encrypted document is an OLE compound file rather
/// than a zip package; that is reported as <see cref="EncryptedDocumentException"/>.
/// </summary>
internal sealed class DocxDocumentReader : IDocumentReader
{
    private static readonly byte[] CompoundFileSignature = [0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1];

    public IEnumerable<string> SupportedExtensions { get; } = [".docx"];

    public async Task<string> ReadAsync(string filePath, CancellationToken cancellationToken = default)
    {
        var bytes = await File.ReadAllBytesAsync(filePath, cancellationToken);
        if (bytes.AsSpan().StartsWith(CompoundFileSignature))
        {
            throw new EncryptedDocumentException(filePath);
        }

        using var stream = new MemoryStream(bytes, writable: false);
        using var document = WordprocessingDocument.Open(stream, false);
        var body = document.MainDocumentPart?.Document?.Body;
        if (body is null)
        {
            return string.Empty;
        }

        var sb = new StringBuilder();
        foreach (var element in body.ChildElements)
        {
            switch (element)
            {
                case Paragraph paragraph:
                    AppendParagraph(sb, paragraph);
                    break;
                case Table table:
                    AppendTable(sb, table);
                    break;
            }
        }
        return sb.ToString().Trim();
    }

    private static void AppendParagraph(StringBuilder sb, Paragraph paragraph)
    {
        var text = ParagraphText(paragraph);
        if (text.Length == 0)
        {
            return;
        }

        var style = paragraph.ParagraphProperties?.ParagraphStyleId?.Val?.Value ?? "";
        var level = style.Equals("Title", StringComparison.OrdinalIgnoreCase) ? 1
            : style.StartsWith("Heading", StringComparison.OrdinalIgnoreCase) && int.TryParse(style.AsSpan(7), out var n) ? Math.Clamp(n, 1, 6)
            : 0;
        if (level > 0)
        {
            sb.Append('#', level).Append(' ').Append(text).Append("\n\n");
        }
        else if (paragraph.ParagraphProperties?.NumberingProperties is not null)
        {
            sb.Append("- ").Append(text).Append('\n');
        }
        else
        {
            sb.Append(text).Append("\n\n");
        }
    }

    private static void AppendTable(StringBuilder sb, Table table)
    {
        var rows = table.Elements<TableRow>()
            .Select(r => r.Elements<TableCell>()
                .Select(c => string.Join(' ', c.Elements<Paragraph>().Select(ParagraphText)).Replace("|", "\\|"))
                .ToList())
            .Where(r => r.Count > 0)
            .ToList();
        if (rows.Count == 0)
        {
            return;
        }

        var width = rows.Max(r => r.Count);
        for (var i = 0; i < rows.Count; i++)
        {
            sb.Append("| ").AppendJoin(" | ", rows[i].Concat(Enumerable.Repeat("", width - rows[i].Count))).Append(" |\n");
            if (i == 0)
            {
                sb.Append('|').Append(string.Concat(Enumerable.Repeat(" --- |", width))).Append('\n');
            }
        }
        sb.Append('\n');
    }

    private static string ParagraphText(Paragraph paragraph)
    {
        var sb = new StringBuilder();
        foreach (var node in paragraph.Descendants())
        {
            switch (node)
            {
                case Text t: sb.Append(t.Text); break;
                case TabChar: sb.Append('\t'); break;
                case Break: sb.Append('\n'); break;
            }
        }
        return sb.ToString().Trim();
    }
}
