/*
 * Exposes one AI-callable tool that turns a .docx, .xlsx, .pptx or .hwpx file into markdown text.
 * The path first goes through the denylist, then through existence, extension and size checks,
 * each of which returns an "Error:" string instead of throwing. Only after all checks pass is the
 * file handed to the document reader (Word, Excel, PowerPoint) or to the HWP reader (.hwpx). Any
 * exception raised while reading is logged as a warning and returned as an error string, so the
 * caller always gets text back.
 */
using System.ComponentModel;
using DalraDex.Agent.Options;
using SystemHarness.Apps.Office;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace DalraDex.Agent.Tools;

/// <summary>
/// Office document reading AI tools: OpenXML-based parser for DOCX, XLSX, PPTX, HWPX.
/// Zero dependency — parses files directly without Office installation.
/// </summary>
public sealed partial class OfficeTools
{
    private readonly IDocumentReader _documentReader;
    private readonly IHwpReader _hwpReader;
    private readonly FilerOfficeOptions _options;
    private readonly ILogger<OfficeTools> _logger;

    public OfficeTools(
        IDocumentReader documentReader,
        IHwpReader hwpReader,
        IOptions<FilerOfficeOptions> options,
        ILogger<OfficeTools> logger)
    {
        _documentReader = documentReader;
        _hwpReader = hwpReader;
        _options = options.Value;
        _logger = logger;
    }

    /// <summary>
    /// Case-insensitive, so ".DOCX" passes this gate; every entry needs a matching arm in the
    /// switch below, or it falls through to the unsupported-format arm.
    /// </summary>
    private static readonly HashSet<string> SupportedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".docx", ".xlsx", ".pptx", ".hwpx"
    };

    [Description(
        "Read an Office document and return its content as markdown. " +
        "Supports Word (.docx), Excel (.xlsx), PowerPoint (.pptx), and Korean HWP (.hwpx). " +
        "No Office installation required — parses files directly via OpenXML/OWPML."
    )]
    public async Task<string> ReadOfficeDocument(
        [Description(
            "Absolute or relative path to the Office document"
        )] string path,
        CancellationToken cancellationToken = default)
    {
        // A non-null refusal means the path is blocked; otherwise the resolved fullPath, not the
        // raw path, is used for every later check and read.
        var refusal = DenylistedPath.Refusal(path, out var fullPath);
        if (refusal is not null) return refusal;

        if (!File.Exists(fullPath))
            return $"Error: File not found: {path}";

        var extension = Path.GetExtension(fullPath);
        if (!SupportedExtensions.Contains(extension))
            return $"Error: Unsupported format '{extension}'. Supported: .docx, .xlsx, .pptx, .hwpx";

        var fileInfo = new FileInfo(fullPath);
        // The limit comes from options; for example, a 12,000,000-byte file with a 10,000,000-byte
        // limit is refused before any parsing starts.
        if (fileInfo.Length > _options.MaxFileSizeBytes)
            return $"Error: File too large ({fileInfo.Length:N0} bytes). Max: {_options.MaxFileSizeBytes:N0} bytes.";

        try
        {
            // Lower-casing is needed because the set accepts any case but these switch patterns
            // match exactly; ".PPTX" would otherwise hit the fallback arm.
            return extension.ToLowerInvariant() switch
            {
                ".docx" => (await _documentReader.ReadWordAsync(fullPath, cancellationToken)).ToMarkdown(),
                ".xlsx" => (await _documentReader.ReadExcelAsync(fullPath, cancellationToken)).ToMarkdown(),
                ".pptx" => (await _documentReader.ReadPowerPointAsync(fullPath, cancellationToken)).ToMarkdown(),
                ".hwpx" => (await _hwpReader.ReadHwpxAsync(fullPath, cancellationToken)).ToMarkdown(),
                _ => $"Error: Unsupported format '{extension}'."
            };
        }
        catch (Exception ex)
        {
            LogOfficeReadFailed(ex, fullPath);
            return $"Error reading Office document: {ex.Message}";
        }
    }

    [LoggerMessage(Level = LogLevel.Warning, Message = "Failed to read Office document: {Path}")]
    private partial void LogOfficeReadFailed(Exception? ex, string path);
}
