using System.ComponentModel;
using System.Globalization;
using SystemHarness;
using DalraDex.Agent.Options;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace DalraDex.Agent.Tools;

/// <summary>
/// OCR AI tools: wraps <see cref="IOcr"/> from the harness.
/// Provides AI-callable tools for extracting text from screen regions and images.
/// </summary>
public sealed partial class OcrTools
{
    private readonly IOcr _ocr;
    private readonly FilerOcrOptions _options;
    private readonly ILogger<OcrTools> _logger;

    /// <summary>
    /// Initializes a new <see cref="OcrTools"/> with the specified harness and options.
    /// </summary>
    /// <param name="ocr">The harness OCR service to use for recognition.</param>
    /// <param name="options">OCR configuration options.</param>
    /// <param name="logger">Logger for diagnostic messages.</param>
    public OcrTools(IOcr ocr, IOptions<FilerOcrOptions> options, ILogger<OcrTools> logger)
    {
        _ocr = ocr;
        _options = options.Value;
        _logger = logger;
    }

    /// <summary>
    /// Read text from the entire screen using OCR.
    /// </summary>
    /// <param name="language">BCP-47 language tag (defaults to <see cref="FilerOcrOptions.DefaultLanguage"/>).</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The recognized text from the screen.</returns>
    [Description("Read text from the entire screen using OCR. Useful for extracting text from " +
        "applications that don't support accessibility. Returns the recognized text.")]
    public async Task<string> ReadScreenText(
        [Description("BCP-47 language tag for recognition (e.g., 'en-US', 'ko-KR'). " +
            "If omitted, uses the configured default.")]
        string? language = null,
        CancellationToken cancellationToken = default)
    {
        var ocrOptions = BuildOptions(language);

        // Failures are returned as "Error:" text instead of thrown, so the AI caller always gets a
        // string it can read.
        try
        {
            var result = await _ocr.RecognizeScreenAsync(ocrOptions, cancellationToken);
            LogOcrCompleted(_logger, result.Lines.Count);
            return FormatText(result);
        }
        catch (NotSupportedException ex)
        {
            // Unsupported-platform errors are returned without logging; every other exception is
            // logged as a warning. This catch must stay ahead of the general one.
            return $"Error: OCR is not supported on this platform. ({ex.Message})";
        }
        catch (Exception ex)
        {
            LogOcrFailed(_logger, ex);
            return $"Error reading screen text: {ex.Message}";
        }
    }

    /// <summary>
    /// Read text from a rectangular region of the screen using OCR.
    /// </summary>
    /// <param name="x">X coordinate (left edge) in screen pixels.</param>
    /// <param name="y">Y coordinate (top edge) in screen pixels.</param>
    /// <param name="width">Width in screen pixels.</param>
    /// <param name="height">Height in screen pixels.</param>
    /// <param name="language">BCP-47 language tag (defaults to <see cref="FilerOcrOptions.DefaultLanguage"/>).</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The recognized text from the specified region.</returns>
    [Description("Read text from a rectangular region of the screen using OCR. " +
        "Coordinates are in pixels from the top-left corner of the primary monitor.")]
    public async Task<string> ReadScreenRegionText(
        [Description("Left edge X coordinate in pixels")]
        int x,
        [Description("Top edge Y coordinate in pixels")]
        int y,
        [Description("Width of the region in pixels")]
        int width,
        [Description("Height of the region in pixels")]
        int height,
        [Description("BCP-47 language tag (e.g., 'en-US', 'ko-KR'). If omitted, uses the configured default.")]
        string? language = null,
        CancellationToken cancellationToken = default)
    {
        // A zero or negative size is refused before any capture. x and y are passed through
        // unchecked.
        if (width <= 0 || height <= 0)
        {
            return $"Error: Width and height must be positive (got {width}×{height}).";
        }

        var ocrOptions = BuildOptions(language);

        try
        {
            var result = await _ocr.RecognizeRegionAsync(x, y, width, height, ocrOptions, cancellationToken);
            LogOcrCompleted(_logger, result.Lines.Count);
            return FormatText(result);
        }
        catch (NotSupportedException ex)
        {
            return $"Error: OCR region capture is not supported on this platform. ({ex.Message})";
        }
        catch (Exception ex)
        {
            LogOcrFailed(_logger, ex);
            return $"Error reading screen region text: {ex.Message}";
        }
    }

    /// <summary>
    /// Maximum accepted size, in bytes, of an image <see cref="ReadImageText"/> will load.
    /// </summary>
    internal const long MaxImageBytes = 50L * 1024 * 1024;

    /// <summary>
    /// Read text from an image file (PNG or JPEG) using OCR.
    /// </summary>
    /// <param name="imagePath">Path to the image file.</param>
    /// <param name="language">BCP-47 language tag (defaults to <see cref="FilerOcrOptions.DefaultLanguage"/>).</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The recognized text from the image.</returns>
    [Description("Read text from an image file using OCR. Supports PNG and JPEG image files. " +
        "Useful for extracting text from screenshots saved by CaptureScreen.")]
    public async Task<string> ReadImageText(
        [Description("Path to the image file (PNG or JPEG)")]
        string imagePath,
        [Description("BCP-47 language tag (e.g., 'en-US', 'ko-KR'). If omitted, uses the configured default.")]
        string? language = null,
        CancellationToken cancellationToken = default)
    {
        // The denylist check also resolves fullPath, which every later check and the read use.
        // Error messages still echo the caller's imagePath.
        var refusal = DenylistedPath.Refusal(imagePath, out var fullPath);
        if (refusal is not null)
        {
            return refusal;
        }

        // File.Exists is also false for a directory, so a directory path reports "not found".
        if (!File.Exists(fullPath))
        {
            return $"Error: File not found: {imagePath}";
        }

        // The size bound is applied before ReadAllBytesAsync loads the whole file into memory. The
        // limit is 50 × 1024 × 1024 = 52,428,800 bytes, and the message divides back to "50 MB".
        if (new FileInfo(fullPath).Length > MaxImageBytes)
        {
            return $"Error: '{Path.GetFileName(fullPath)}' is larger than {MaxImageBytes / (1024 * 1024)} MB — too large to read as an image.";
        }

        var ocrOptions = BuildOptions(language);

        try
        {
            // The read sits inside the try, so I/O errors also come back as error text.
            var imageBytes = await File.ReadAllBytesAsync(fullPath, cancellationToken);
            var result = await _ocr.RecognizeImageAsync(imageBytes, ocrOptions, cancellationToken);
            LogOcrCompleted(_logger, result.Lines.Count);
            return FormatText(result);
        }
        catch (NotSupportedException ex)
        {
            return $"Error: OCR from image file is not supported on this platform. ({ex.Message})";
        }
        catch (Exception ex)
        {
            LogOcrFailed(_logger, ex);
            return $"Error reading image text: {ex.Message}";
        }
    }

    /// <summary>
    /// Read text from the entire screen with bounding box coordinates for each line.
    /// </summary>
    /// <param name="language">BCP-47 language tag (defaults to <see cref="FilerOcrOptions.DefaultLanguage"/>).</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The recognized text with bounding box coordinates.</returns>
    [Description("Read text from the entire screen with bounding box coordinates for each line. " +
        "Returns each line with its position (X, Y, Width, Height in pixels). " +
        "Useful for understanding the spatial layout of text on screen.")]
    public async Task<string> ReadScreenTextDetailed(
        [Description("BCP-47 language tag (e.g., 'en-US', 'ko-KR'). If omitted, uses the configured default.")]
        string? language = null,
        CancellationToken cancellationToken = default)
    {
        var ocrOptions = BuildOptions(language);

        try
        {
            var result = await _ocr.RecognizeScreenAsync(ocrOptions, cancellationToken);
            LogOcrCompleted(_logger, result.Lines.Count);
            return FormatDetailed(result);
        }
        catch (NotSupportedException ex)
        {
            return $"Error: OCR is not supported on this platform. ({ex.Message})";
        }
        catch (Exception ex)
        {
            LogOcrFailed(_logger, ex);
            return $"Error reading screen text: {ex.Message}";
        }
    }

    /// <summary>
    /// Only null falls back to the configured default. An empty or blank tag is passed through as
    /// given.
    /// </summary>
    private OcrOptions BuildOptions(string? language) => new()
    {
        Language = language ?? _options.DefaultLanguage,
    };

    /// <summary>
    /// Format OCR result as readable text, preserving the spatial layout of the screen.
    ///
    /// The OCR backends return every recognized token as its own line. Joining them
    /// bare with a space glues text together out of order (e.g. an icon label and the
    /// text field beside it), which is useless for deciding where to click. Instead,
    /// tokens are grouped into visual rows by their vertical extent, each row is ordered
    /// left-to-right, and the columns within a row are separated — so the output reads
    /// like the screen does.
    /// </summary>
    internal static string FormatText(OcrResult result)
    {
        // With no line boxes, any non-blank Text on the result is still returned rather than
        // reported as empty.
        if (result.Lines.Count == 0)
        {
            return string.IsNullOrWhiteSpace(result.Text) ? "No text recognized." : result.Text;
        }

        // Rows are joined by newlines and tokens within a row by two spaces to mark separate
        // columns. For example, "File" and "Edit" on one row give "File  Edit".
        var sb = string.Join('\n', GroupIntoVisualRows(result.Lines)
            .Select(row => string.Join("  ", row.Select(l => l.Text.Trim()))));

        // If every token is blank, the joined output is only spaces and newlines, so it counts as
        // no text.
        return string.IsNullOrWhiteSpace(sb) ? "No text recognized." : sb;
    }

    /// <summary>
    /// Groups OCR tokens into horizontal visual rows.
    ///
    /// Tokens are ordered by the vertical center of their bounding box so that a token
    /// which sits slightly higher or lower than its neighbours — a common artefact of
    /// recognising small UI icons — is not started as a row of its own. Each token then
    /// joins the row whose vertical span it overlaps sufficiently.
    /// </summary>
    internal static IReadOnlyList<IReadOnlyList<OcrLine>> GroupIntoVisualRows(IEnumerable<OcrLine> lines)
    {
        // Sorting uses the vertical center. For example, Y=10 and Height=20 give 20. The 2.0 keeps
        // the half-pixel, and X breaks ties.
        var ordered = lines
            .OrderBy(l => l.BoundingRect.Y + l.BoundingRect.Height / 2.0)
            .ThenBy(l => l.BoundingRect.X)
            .ToList();

        var rows = new List<List<OcrLine>>();

        // Only the most recent row is tested, so once a new row starts, earlier rows never take
        // more tokens.
        foreach (var line in ordered)
        {
            var top = line.BoundingRect.Y;
            var bottom = top + line.BoundingRect.Height;

            // Join the most recent row when it overlaps this token vertically by at
            // least half the shorter of the two — otherwise start a new row.
            var target = rows.Count > 0 && SharesRow(rows[^1], top, bottom) ? rows[^1] : null;

            if (target is null)
            {
                rows.Add(new List<OcrLine> { line });
            }
            else
            {
                target.Add(line);
            }
        }

        var result = new List<IReadOnlyList<OcrLine>>();

        foreach (var row in rows)
        {
            var ordered2 = new List<OcrLine>();
            // Grouping follows center order, so each row is re-sorted by X to read left to right.
            ordered2.AddRange(row.OrderBy(l => l.BoundingRect.X));
            result.Add(ordered2);
        }

        return result;
    }

    /// <summary>
    /// A token shares a row if it overlaps any one member by at least half the shorter height.
    /// Member 100–120 with token 108–118: overlap 10 ≥ 5, so it joins. Token 115–135: overlap 5
    /// &lt; 10, so a new row starts.
    /// </summary>
    private static bool SharesRow(List<OcrLine> row, double top, double bottom)
    {
        foreach (var member in row)
        {
            var memberTop = member.BoundingRect.Y;
            var memberBottom = memberTop + member.BoundingRect.Height;

            // Disjoint spans give a negative overlap, which never passes the check.
            var overlap = Math.Min(bottom, memberBottom) - Math.Max(top, memberTop);
            var smaller = Math.Min(bottom - top, memberBottom - memberTop);

            // Requiring smaller > 0 stops a zero-height box from joining a row just by touching
            // it, since 0 ≥ 0 would pass.
            if (smaller > 0 && overlap >= smaller / 2.0)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// This keeps the backend's line order and untrimmed text, with no row grouping, so each box
    /// can be matched to its raw line.
    /// </summary>
    private static string FormatDetailed(OcrResult result)
    {
        if (result.Lines.Count == 0)
        {
            return "No text recognized.";
        }

        var sb = new System.Text.StringBuilder();
        // Invariant culture keeps the count and coordinates free of locale-specific formatting.
        sb.AppendLine(CultureInfo.InvariantCulture, $"Recognized {result.Lines.Count} line(s):");

        foreach (var line in result.Lines)
        {
            var r = line.BoundingRect;
            sb.AppendLine(CultureInfo.InvariantCulture, $"  [{r.X},{r.Y},{r.Width},{r.Height}] {line.Text}");
        }

        // TrimEnd drops the newline left by the final AppendLine.
        return sb.ToString().TrimEnd();
    }
    [LoggerMessage(Level = LogLevel.Debug, Message = "OCR completed: {LineCount} line(s) recognized")]
    private static partial void LogOcrCompleted(ILogger logger, int lineCount);

    [LoggerMessage(Level = LogLevel.Warning, Message = "OCR recognition failed")]
    private static partial void LogOcrFailed(ILogger logger, Exception ex);
}
