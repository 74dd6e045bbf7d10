/*
 * Appends one row to a CSV or Markdown table file as an MCP tool. AppendRecord parses the JSON row
 * and normalizes the path, then checks it against the deny lists, the configured base paths and
 * the .filer policy before choosing a TableFormat by extension. Under a per-path semaphore it
 * either reads the existing header and checks the row's keys against it, or creates the file with
 * a header built from those keys. It then renders the row in header order and appends it.
 * Validation, I/O and permission failures come back as an AppendRecordResult with Success false
 * rather than as exceptions.
 */
using System.ComponentModel;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Text.Json;
using DalraDex.IO;
using DalraDex.Rag;
using DalraDex.Rag.Options;
using DalraDex.Security;
using DalraDex.Wire;
using Microsoft.Extensions.Options;
using ModelContextProtocol.Server;

namespace DalraDex.Mcp.Tools;

[McpServerToolType]
public sealed class RecordTableTools
{
    /// <summary>
    /// Options are read once at construction, and only AllowedBasePaths is used here.
    /// </summary>
    private readonly FilerRagOptions _ragOptions;

    public RecordTableTools(IOptions<FilerRagOptions> ragOptions)
    {
        _ragOptions = ragOptions.Value;
    }

    [McpServerTool(Name = "append_record")]
    [Description("Append one row to a table file (.csv or a Markdown table in .md) without rewriting what is already there. The file's header row decides the columns. Use this instead of reading a table, editing it and writing it back — that loses rows.")]
    public async Task<AppendRecordResult> AppendRecord(
        [Description("Path to the table file. '.csv' is written as CSV; '.md' as a Markdown table.")] string filePath,
        [Description("The row, as a JSON object of column name to value, e.g. {\"date\":\"2026-09-12\",\"amount\":\"12000\"}. Every column must already exist in the file's header unless the file is being created.")] string values,
        [Description("Create the file with a header row taken from the value's keys when it does not exist yet (default: true).")] bool createIfMissing = true,
        CancellationToken cancellationToken = default)
    {
        Dictionary<string, string> row;
        // ParseRow throws JsonException both for malformed JSON and for a root that is not an
        // object, so this one catch covers both.
        try { row = ParseRow(values); }
        catch (JsonException ex)
        {
            return Failure(filePath, "'values' is not a JSON object of column to value: " + ex.Message);
        }
        // An empty object such as {} parses fine but would produce a row with no cells, so it is
        // rejected before any file work.
        if (row.Count == 0)
        {
            return Failure(filePath, "'values' has no columns — nothing to append.");
        }

        string fullPath;
        // Normalizing first means every later check and the lock key see the same absolute form of
        // the path.
        try { fullPath = PathHelper.NormalizePath(filePath); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return Failure(filePath, $"'{filePath}' is not a usable path: {ex.Message}");
        }

        // Each rejection here returns before the lock is taken or the file is touched.
        if (PathDenylist.IsSystemPath(fullPath))
        {
            return Failure(filePath, "Refusing to write inside a system path.");
        }

        if (PathDenylist.IsSecretFile(fullPath))
        {
            return Failure(filePath, "Refusing to write a file that looks like it holds credentials.");
        }

        // When no base paths are configured, this check passes every path.
        if (OutsideAllowedBasePaths(fullPath))
        {
            return Failure(filePath, $"'{filePath}' is outside the allowed base paths.");
        }

        if (!DotFilerPolicy.IsAgentWritableAbsolute(fullPath, FilerPaths.Home))
        {
            return Failure(filePath, "'.filer/' is managed by Filer — its instructions, settings and rules cannot be written by a tool. Generated apps and other artifacts go under '.filer/artifacts/<name>/'; everything else belongs in the folder itself.");
        }

        // The extension picks the format; anything other than .csv, .md or .markdown, including no
        // extension, gives null.
        var format = TableFormat.For(fullPath);
        if (format is null)
        {
            return Failure(filePath, $"Unsupported table file '{Path.GetExtension(fullPath)}' — use '.csv' or '.md'.");
        }

        // Serialize the read-header / write-row pair per file: two concurrent
        // appends must not both read the same header and then lose one of the
        // rows when the later write lands.
        var gate = FileLocks.GetOrAdd(fullPath, _ => new SemaphoreSlim(1, 1));
        // If cancellation fires while waiting, it throws before the try, so the finally never
        // releases a semaphore that was not taken.
        await gate.WaitAsync(cancellationToken);
        try
        {
            // Existence is checked inside the lock, so two calls on the same path cannot both
            // decide to create the file.
            var exists = File.Exists(fullPath);
            if (!exists && !createIfMissing)
            {
                return Failure(filePath, "The file does not exist and createIfMissing is false.");
            }

            var created = false;
            string[] header;
            if (exists)
            {
                // A file with only blank lines, or a Markdown file whose first content line is not
                // a table row, gives null. The resulting InvalidDataException is caught below and
                // turned into a failure result.
                header = await format.ReadHeaderAsync(fullPath, cancellationToken)
                    ?? throw new InvalidDataException($"'{filePath}' has no header row to append under.");

                // Column matching ignores case: a key "Amount" fits a column "amount".
                var unknown = row.Keys.Where(k => !header.Contains(k, StringComparer.OrdinalIgnoreCase)).ToArray();
                if (unknown.Length > 0)
                {
                    return Failure(filePath,
                        $"The file's columns are [{string.Join(", ", header)}] — it has no column named {string.Join(", ", unknown.Select(u => $"'{u}'"))}. "
                        + "Appending cannot add a column; write the value into an existing column or start a new table.");
                }
            }
            else
            {
                // On creation the columns follow the JSON key order. Because the row dictionary
                // ignores case, keys that differ only in case have already collapsed to the last
                // one seen.
                header = row.Keys.ToArray();
                var directory = Path.GetDirectoryName(fullPath);
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // RenderHeader ends with a newline, so the separate append that follows needs no
                // leading line break.
                await File.WriteAllTextAsync(fullPath, format.RenderHeader(header), Utf8NoBom, cancellationToken);
                created = true;
            }

            // Cells follow header order, not key order, and a column the row does not name gets an
            // empty cell. Example: header [date, amount, note] with row {"amount":"5","date":"x"}
            // renders x,5, in CSV.
            var line = format.RenderRow(header
                .Select(column => row.FirstOrDefault(kv => string.Equals(kv.Key, column, StringComparison.OrdinalIgnoreCase)).Value ?? string.Empty));

            await AppendLineAsync(fullPath, line, cancellationToken);

            return new AppendRecordResult
            {
                Success = true,
                FilePath = fullPath,
                Format = format.Name,
                Columns = header,
                Created = created,
                Message = created
                    ? $"Created '{Path.GetFileName(fullPath)}' with columns [{string.Join(", ", header)}] and appended 1 row."
                    : $"Appended 1 row to '{Path.GetFileName(fullPath)}'.",
            };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            // I/O and permission errors and a missing header become failure results; any other
            // exception propagates after the finally releases the lock.
            return Failure(filePath, ex.Message);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Encoding without a byte-order mark, used both for a created header and for every appended
    /// row.
    /// </summary>
    private static readonly UTF8Encoding Utf8NoBom = new(false);

    // One lock per resolved path. Entries are never removed: a path is
    // small, and disposing a semaphore another caller still waits on would
    // fault that caller instead of serializing it.
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> FileLocks =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Builds a case-insensitive map from column to cell text; when two keys differ only in case,
    /// the later value wins. Example: {"n":3,"ok":true,"s":"a","x":null} gives n=3, ok=true, s=a
    /// and x empty.
    /// </summary>
    private static Dictionary<string, string> ParseRow(string values)
    {
        using var document = JsonDocument.Parse(values);
        if (document.RootElement.ValueKind != JsonValueKind.Object)
        {
            throw new JsonException($"expected an object, got {document.RootElement.ValueKind}.");
        }

        var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var property in document.RootElement.EnumerateObject())
        {
            // Numbers and booleans keep their JSON text; only strings are
            // unquoted. Everything else (arrays, objects) is stored as its
            // JSON text rather than dropped.
            string cell = property.Value.ValueKind switch
            {
                JsonValueKind.String => property.Value.GetString() ?? string.Empty,
                JsonValueKind.Null => string.Empty,
                JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False => property.Value.GetRawText(),
                _ => property.Value.GetRawText(),
            };
            row[property.Name] = cell;
        }

        return row;
    }

    /// <summary>
    /// A path counts as inside a base only when it lies beneath it. The base is trimmed of a
    /// trailing separator and one separator is added back, so /data matches /data/t.csv but not
    /// /database/t.csv, and not /data itself.
    /// </summary>
    private bool OutsideAllowedBasePaths(string fullPath)
    {
        var allowed = _ragOptions.AllowedBasePaths;
        if (allowed is not { Count: > 0 })
        {
            return false;
        }

        return !allowed.Any(basePath =>
        {
            var baseFull = PathHelper.NormalizePath(basePath).TrimEnd(Path.DirectorySeparatorChar);
            return fullPath.StartsWith(baseFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        });
    }

    /// <summary>
    /// Reads the file's last byte to learn whether it already ends in a line break. If it does not,
    /// a newline is written first so the new row does not join the previous last line. Every row is
    /// followed by Environment.NewLine.
    /// </summary>
    private static async Task AppendLineAsync(string fullPath, string line, CancellationToken ct)
    {
        var needsLeadingNewline = false;
        // The file is opened read-only with ReadWrite sharing and closed before the append, which
        // opens the file again on its own.
        await using (var stream = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
            if (stream.Length > 0)
            {
                stream.Seek(-1, SeekOrigin.End);
                var last = stream.ReadByte();
                // Only one byte is checked, so a file ending in CRLF counts as ending in a break
                // through its final LF.
                needsLeadingNewline = last is not ('\n' or '\r');
            }
        }

        var toWrite = (needsLeadingNewline ? Environment.NewLine : string.Empty) + line + Environment.NewLine;
        await File.AppendAllTextAsync(fullPath, toWrite, Utf8NoBom, ct);
    }

    /// <summary>
    /// Failures report the path as the caller wrote it, while the success result carries the
    /// normalized path.
    /// </summary>
    private static AppendRecordResult Failure(string filePath, string error) => new()
    {
        Success = false,
        FilePath = filePath,
        Error = error,
    };

    /// <summary>
    /// Renders header and row text for one file type and reads the header back; For creates a new
    /// instance on each call.
    /// </summary>
    private abstract class TableFormat
    {
        public abstract string Name { get; }

        public abstract string RenderHeader(IReadOnlyList<string> columns);

        public abstract string RenderRow(IEnumerable<string> cells);

        /// <summary>The columns of an existing file, read from its first content row; null when it has none.</summary>
        public abstract Task<string[]?> ReadHeaderAsync(string fullPath, CancellationToken ct);

        /// <summary>
        /// The extension is lower-cased first, so .CSV and .Md also qualify.
        /// </summary>
        public static TableFormat? For(string fullPath) => Path.GetExtension(fullPath).ToLowerInvariant() switch
        {
            ".csv" => new CsvFormat(),
            ".md" or ".markdown" => new MarkdownFormat(),
            _ => null,
        };

        /// <summary>
        /// Returns the first line that is not empty or whitespace, so blank lines before a header
        /// are skipped; an empty file gives null.
        /// </summary>
        protected static async Task<string?> FirstMeaningfulLineAsync(string fullPath, CancellationToken ct)
        {
            using var reader = new StreamReader(fullPath, Encoding.UTF8);
            while (await reader.ReadLineAsync(ct) is { } line)
            {
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                return line;
            }

            return null;
        }
    }

    private sealed class CsvFormat : TableFormat
    {
        public override string Name => "csv";

        public override string RenderHeader(IReadOnlyList<string> columns)
            => string.Join(',', columns.Select(Escape)) + Environment.NewLine;

        /// <summary>
        /// No trailing newline here; AppendLineAsync adds it.
        /// </summary>
        public override string RenderRow(IEnumerable<string> cells)
            => string.Join(',', cells.Select(Escape));

        public override async Task<string[]?> ReadHeaderAsync(string fullPath, CancellationToken ct)
            => await FirstMeaningfulLineAsync(fullPath, ct) is { } line
                ? SplitCsv(line)
                : null;

        // RFC 4180: quote a cell that holds a separator, a quote or a newline;
        // double any quote inside it.
        private static string Escape(string value)
        {
            if (value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0)
            {
                return value;
            }

            return "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
        }

        /// <summary>
        /// Splits one line on commas outside quotes, undoing the quoting that Escape applies and
        /// trimming each cell. Example: a,"b,""c""", d gives the cells a, then b,"c", then d.
        /// </summary>
        private static string[] SplitCsv(string line)
        {
            var cells = new List<string>();
            var current = new StringBuilder();
            var quoted = false;

            for (var i = 0; i < line.Length; i++)
            {
                var ch = line[i];
                if (quoted)
                {
                    if (ch == '"')
                    {
                        if (i + 1 < line.Length && line[i + 1] == '"')
                        {
                            current.Append('"');
                            i++;
                        }
                        else
                        {
                            quoted = false;
                        }
                    }
                    else
                    {
                        current.Append(ch);
                    }
                }
                else if (ch == '"')
                {
                    quoted = true;
                }
                else if (ch == ',')
                {
                    cells.Add(current.ToString().Trim());
                    current.Clear();
                }
                else
                {
                    current.Append(ch);
                }
            }

            // The text after the last comma is the final cell, so a trailing comma yields an empty
            // last column.
            cells.Add(current.ToString().Trim());
            return cells.ToArray();
        }
    }

    private sealed class MarkdownFormat : TableFormat
    {
        public override string Name => "markdown";

        /// <summary>
        /// Example: columns [date, amount] give "| date | amount |" and then "| --- | --- |", each
        /// ending in a newline.
        /// </summary>
        public override string RenderHeader(IReadOnlyList<string> columns)
            => "| " + string.Join(" | ", columns.Select(Escape)) + " |"
                + Environment.NewLine
                + "| " + string.Join(" | ", columns.Select(_ => "---")) + " |"
                + Environment.NewLine;

        public override string RenderRow(IEnumerable<string> cells)
            => "| " + string.Join(" | ", cells.Select(Escape)) + " |";

        public override async Task<string[]?> ReadHeaderAsync(string fullPath, CancellationToken ct)
        {
            if (await FirstMeaningfulLineAsync(fullPath, ct) is not { } line)
            {
                return null;
            }

            // A file whose first content line is not a table row has no header
            // to append under.
            if (!line.TrimStart().StartsWith('|'))
            {
                return null;
            }

            // Example: "| date | amount |" is trimmed to " date | amount ", which splits into
            // [date, amount].
            return line
                .Trim()
                .Trim('|')
                .Split('|')
                .Select(c => c.Trim())
                .ToArray();
        }

        // A literal pipe would split the row and a newline would end it, so a
        // pipe is backslash-escaped and newlines become spaces.
        private static string Escape(string value)
            => value
                .Replace("|", "\\|", StringComparison.Ordinal)
                .Replace("\r\n", " ", StringComparison.Ordinal)
                .Replace("\n", " ", StringComparison.Ordinal)
                .Replace("\r", " ", StringComparison.Ordinal);
    }
}

/// <summary>
/// Returned by append_record in both outcomes. Error is set only on failure; Format, Columns,
/// Created and Message are set only on success, and Columns is otherwise an empty array.
/// </summary>
public sealed class AppendRecordResult
{
    public bool Success { get; init; }

    public string? FilePath { get; init; }

    public string? Format { get; init; }

    public bool Created { get; init; }

    public string? Message { get; init; }

    public string? Error { get; init; }

    public IReadOnlyList<string> Columns { get; init; } = Array.Empty<string>();
}
