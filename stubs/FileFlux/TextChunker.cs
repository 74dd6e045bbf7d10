// A small replacement of the FileFlux package, which no registry here serves: only the members Filer calls.
using System.Text;
using System.Text.RegularExpressions;

namespace FileFlux;

/// <summary>One chunk of a document: its text and the metadata search reads back
/// (<c>heading_path</c> joined with " > ", <c>chunk_kind</c>).</summary>
internal sealed record TextChunk(int Index, string Content, IReadOnlyDictionary<string, string> Metadata);

/// <summary>
/// Splits markdown into chunks of at most <c>maxChunkSize</c> characters, section by section
/// (ATX headings outside code fences start a section and set the heading path). Within a section
/// the units packed together depend on the strategy: sentences ("Sentence"), words ("Token"), or
/// paragraphs (every other strategy: "Auto", "Paragraph", "Semantic", "Hierarchical"). A new chunk
/// in the same section starts with the last <c>overlapSize</c> characters of the previous one.
/// </summary>
internal static partial class TextChunker
{
    public static IReadOnlyList<TextChunk> Chunk(string text, string? strategy, int maxChunkSize, int overlapSize)
    {
        maxChunkSize = Math.Max(64, maxChunkSize);
        overlapSize = Math.Clamp(overlapSize, 0, maxChunkSize / 2);
        var chunks = new List<TextChunk>();
        foreach (var (headingPath, body) in Sections(text.Replace("\r\n", "\n")))
        {
            var pieces = Pack(Units(body, strategy), maxChunkSize, overlapSize, strategy);
            foreach (var piece in pieces)
            {
                var metadata = new Dictionary<string, string> { ["chunk_kind"] = Kind(piece) };
                if (headingPath.Length > 0)
                {
                    metadata["heading_path"] = headingPath;
                }
                chunks.Add(new TextChunk(chunks.Count, piece, metadata));
            }
        }
        return chunks;
    }

    private static IEnumerable<(string HeadingPath, string Body)> Sections(string text)
    {
        var headings = new List<(int Level, string Title)>();
        var body = new StringBuilder();
        var path = "";
        var inFence = false;
        foreach (var line in text.Split('\n'))
        {
            var trimmed = line.TrimStart();
            if (trimmed.StartsWith("```") || trimmed.StartsWith("~~~"))
            {
                inFence = !inFence;
            }
            else if (!inFence && Heading().Match(line) is { Success: true } m)
            {
                if (body.ToString().Trim().Length > 0)
                {
                    yield return (path, body.ToString().Trim());
                }
                body.Clear();
                var level = m.Groups[1].Value.Length;
                headings.RemoveAll(h => h.Level >= level);
                headings.Add((level, m.Groups[2].Value.Trim().TrimEnd('#').Trim()));
                path = string.Join(" > ", headings.Select(h => h.Title));
            }
            body.Append(line).Append('\n');
        }
        if (body.ToString().Trim().Length > 0)
        {
            yield return (path, body.ToString().Trim());
        }
    }

    private static List<string> Units(string body, string? strategy)
    {
        if (string.Equals(strategy, "Token", StringComparison.OrdinalIgnoreCase))
        {
            return body.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).ToList();
        }

        var paragraphs = Paragraphs(body);
        return string.Equals(strategy, "Sentence", StringComparison.OrdinalIgnoreCase)
            ? paragraphs.SelectMany(p => p.StartsWith("```") || p.StartsWith('|') ? [p] : SentenceEnd().Split(p)).Where(s => s.Length > 0).ToList()
            : paragraphs;
    }

    /// <summary>Blank-line separated paragraphs; a fenced code block stays one paragraph.</summary>
    private static List<string> Paragraphs(string body)
    {
        var paragraphs = new List<string>();
        var current = new StringBuilder();
        var inFence = false;
        foreach (var line in body.Split('\n'))
        {
            var trimmed = line.TrimStart();
            if (trimmed.StartsWith("```") || trimmed.StartsWith("~~~"))
            {
                inFence = !inFence;
            }
            if (!inFence && line.Trim().Length == 0)
            {
                if (current.Length > 0) paragraphs.Add(current.ToString().TrimEnd());
                current.Clear();
                continue;
            }
            current.Append(line).Append('\n');
        }
        if (current.Length > 0) paragraphs.Add(current.ToString().TrimEnd());
        return paragraphs;
    }

    private static List<string> Pack(List<string> units, int max, int overlap, string? strategy)
    {
        var joiner = string.Equals(strategy, "Token", StringComparison.OrdinalIgnoreCase) ? " "
            : string.Equals(strategy, "Sentence", StringComparison.OrdinalIgnoreCase) ? " " : "\n\n";
        var pieces = new List<string>();
        var current = new StringBuilder();
        foreach (var unit in units.SelectMany(u => u.Length > max ? HardSplit(u, max) : [u]))
        {
            if (current.Length > 0 && current.Length + joiner.Length + unit.Length > max)
            {
                var done = current.ToString();
                pieces.Add(done);
                current.Clear();
                var tail = Tail(done, overlap);
                if (tail.Length > 0 && tail.Length + joiner.Length + unit.Length <= max)
                {
                    current.Append(tail);
                }
            }
            if (current.Length > 0) current.Append(joiner);
            current.Append(unit);
        }
        if (current.Length > 0) pieces.Add(current.ToString());
        return pieces;
    }

    /// <summary>Pieces of at most <paramref name="max"/> characters, cut at whitespace where there is some.</summary>
    private static IEnumerable<string> HardSplit(string text, int max)
    {
        var start = 0;
        while (start < text.Length)
        {
            var length = Math.Min(max, text.Length - start);
            if (start + length < text.Length)
            {
                var cut = text.LastIndexOfAny([' ', '\n', '\t'], start + length - 1, length);
                if (cut > start + max / 2) length = cut - start;
            }
            var piece = text.Substring(start, length).Trim();
            if (piece.Length > 0) yield return piece;
            start += length;
        }
    }

    /// <summary>The last <paramref name="size"/> characters, starting at a word boundary.</summary>
    private static string Tail(string text, int size)
    {
        if (size <= 0 || text.Length <= size) return size <= 0 ? "" : text;
        var start = text.Length - size;
        var space = text.IndexOfAny([' ', '\n'], start);
        return (space < 0 ? text[start..] : text[(space + 1)..]).Trim();
    }

    private static string Kind(string piece)
    {
        var lines = piece.Split('\n').Where(l => l.Trim().Length > 0).ToList();
        if (lines.Count > 0 && lines.All(l => l.TrimStart().StartsWith('|'))) return "table";
        if (piece.TrimStart().StartsWith("```")) return "code";
        return "text";
    }

    [GeneratedRegex(@"^(#{1,6})[ \t]+(.+)$")]
    private static partial Regex Heading();

    [GeneratedRegex(@"(?<=[.!?。！？])\s+")]
    private static partial Regex SentenceEnd();
}
