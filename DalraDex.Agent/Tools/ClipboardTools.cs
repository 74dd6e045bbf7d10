/*
 * Wraps an injected IClipboard as tool methods that return text for every outcome. Each method
 * awaits one clipboard call, answers empty or missing content with a plain message, and turns
 * exceptions into an error string after logging a warning. Text reads are capped by the configured
 * MaxReadLength. Image saving picks a target path (a temp file, or a caller path passed through
 * the optional folder boundary and then the system-area denylist), creates its folder and writes
 * the bytes. Counts are formatted with invariant-culture N0.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SystemHarness;

namespace DalraDex.Agent.Tools;

/// <summary>
/// AI-callable clipboard tools exposed through SystemHarness.IClipboard.
/// </summary>
public sealed partial class ClipboardTools
{
    private readonly IClipboard _clipboard;
    private readonly Options.FilerClipboardOptions _options;
    private readonly ILogger<ClipboardTools> _logger;
    /// <summary>
    /// May hold null when no boundary is injected; GetClipboardImage checks for that and then uses
    /// the caller's path unchanged.
    /// </summary>
    private readonly FolderBoundary _boundary;

    /// <summary>Creates clipboard tools.</summary>
    public ClipboardTools(
        IClipboard clipboard,
        IOptions<Options.FilerClipboardOptions> options,
        ILogger<ClipboardTools> logger,
        FolderBoundary? boundary = null)
    {
        _clipboard = clipboard;
        // The options value is read once here, so MaxReadLength is fixed for the life of this
        // instance.
        _options = options.Value;
        _logger = logger;
        // The null-forgiving operator only silences the nullable warning; a null boundary is
        // stored as null.
        _boundary = boundary!;
    }

    /// <summary>Gets the current text from the system clipboard.</summary>
    [Description("Get the current text content from the system clipboard. Returns the clipboard text or a message if empty. Useful for reading copied file paths, text snippets, or URLs.")]
    public async Task<string> GetClipboard(CancellationToken cancellationToken = default)
    {
        try
        {
            string? text = await _clipboard.GetTextAsync(cancellationToken).ConfigureAwait(false);
            // Null and "" both count as empty, but whitespace-only text is returned as content.
            if (string.IsNullOrEmpty(text))
            {
                return "Clipboard is empty (no text content).";
            }

            int maxLength = _options.MaxReadLength;
            // With MaxReadLength 1000 and 2500 chars copied, the reply reads "truncated to 1,000
            // of 2,500 chars" followed by the first 1000 chars from the range slice.
            if (text.Length > maxLength)
            {
                // The invariant culture makes N0 group digits with commas whatever the thread
                // culture is.
                return string.Create(CultureInfo.InvariantCulture, $"Clipboard text (truncated to {maxLength:N0} of {text.Length:N0} chars):\n{text[..maxLength]}");
            }

            return $"Clipboard content:\n{text}";
        }
        catch (Exception ex)
        {
            LogClipboardReadFailed(ex);
            return $"Error reading clipboard: {ex.Message}";
        }
    }

    /// <summary>Sets text to the system clipboard.</summary>
    [Description("Copy text to the system clipboard. Use this to copy file paths, file contents, search results, or any text for the user. The user can then paste it elsewhere.")]
    public async Task<string> SetClipboard(
        [Description("Text to copy to the clipboard")] string text,
        CancellationToken cancellationToken = default)
    {
        // This check runs outside the try, so null or empty text is rejected without touching the
        // clipboard.
        if (string.IsNullOrEmpty(text))
        {
            return "Error: Text cannot be empty.";
        }

        try
        {
            await _clipboard.SetTextAsync(text, cancellationToken).ConfigureAwait(false);
            // Length counts UTF-16 chars, not bytes.
            return string.Create(CultureInfo.InvariantCulture, $"Copied {text.Length:N0} characters to clipboard.");
        }
        catch (Exception ex)
        {
            LogClipboardWriteFailed(ex);
            return $"Error writing to clipboard: {ex.Message}";
        }
    }

    /// <summary>Gets an image from the clipboard and saves it to a file.</summary>
    [Description("Get image data from the system clipboard and save it to a file. Useful when the user has copied a screenshot or image. Returns the saved file path or a message if no image is available.")]
    public async Task<string> GetClipboardImage(
        [Description("File path to save the image (BMP format). If omitted, saves to a temp file.")] string? savePath = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            byte[]? data = await _clipboard.GetImageAsync(cancellationToken).ConfigureAwait(false);
            // A null array and a zero-length one are treated the same: no image.
            if (data is null || data.Length == 0)
            {
                return "Clipboard has no image content.";
            }

            // Determine save path. An explicit path is confined to the allowed folder roots and
            // screened against the system-area denylist before writing.
            string targetPath;
            if (savePath is null)
            {
                string tempDir = Path.GetTempPath();
                // The name uses local time to the second, so two saves in the same second target
                // the same file and the later one overwrites the earlier.
                string fileName = $"clipboard-{DateTime.Now:yyyyMMdd-HHmmss}.bmp";
                targetPath = Path.Combine(tempDir, fileName);
            }
            else if (_boundary is not null)
            {
                try
                {
                    // The boundary refuses a path by throwing InvalidOperationException, whose
                    // message goes back to the caller; other exception types reach the outer
                    // catch.
                    targetPath = _boundary.NormalizeWritePath(savePath);
                }
                catch (InvalidOperationException ex)
                {
                    LogSaveDenied(savePath, ex.Message);
                    return $"Error: {ex.Message}";
                }
            }
            else
            {
                // Without a boundary, a relative path resolves against the process's current
                // directory when the file is written.
                targetPath = savePath;
            }

            // Only caller-supplied paths are screened; the temp-file path skips the denylist. The
            // check runs after boundary normalization, so it sees the resolved path.
            if (savePath is not null
                && DalraDex.Security.PathDenylist.GetDenialReason(PathHelper.NormalizePath(targetPath, basePath: null)) is { } denyHit)
            {
                LogSaveDenied(savePath, denyHit);
                return $"Error: {DalraDex.Security.PathDenylist.RefusalMessage(savePath, denyHit)}";
            }

            // For a bare file name GetDirectoryName returns "", and for a root it returns null;
            // both skip folder creation. CreateDirectory does nothing if the folder already
            // exists.
            string? targetDir = Path.GetDirectoryName(targetPath);
            if (!string.IsNullOrEmpty(targetDir))
            {
                Directory.CreateDirectory(targetDir);
            }

            // The clipboard bytes are written unchanged, with no format conversion, and any
            // existing file at the path is replaced.
            await File.WriteAllBytesAsync(targetPath, data, cancellationToken).ConfigureAwait(false);

            return string.Create(CultureInfo.InvariantCulture, $"Clipboard image saved ({data.Length:N0} bytes): {targetPath}");
        }
        catch (NotSupportedException)
        {
            // This catch must come before catch (Exception); unsupported platforms then get a
            // fixed message and no warning is logged.
            return "Clipboard image access is not supported on this platform.";
        }
        catch (Exception ex)
        {
            LogClipboardReadFailed(ex);
            return $"Error reading clipboard image: {ex.Message}";
        }
    }

    /// <summary>Gets the list of file paths from the clipboard (copied files).</summary>
    [Description("Get the list of file paths from clipboard (copied files in File Explorer). Useful when the user has copied files using Ctrl+C in File Explorer.")]
    public async Task<string> GetClipboardFiles(
        CancellationToken cancellationToken = default)
    {
        try
        {
            IReadOnlyList<string>? files = await _clipboard.GetFileDropListAsync(cancellationToken).ConfigureAwait(false);
            // A null list and an empty list both get the same no-files message.
            if (files is null || files.Count == 0)
            {
                return "Clipboard has no copied files.";
            }

            // Paths are joined one per line after the count header.
            return string.Create(CultureInfo.InvariantCulture, $"Clipboard contains {files.Count:N0} file(s):\n{string.Join('\n', files)}");
        }
        catch (NotSupportedException)
        {
            return "Clipboard file drop list access is not supported on this platform.";
        }
        catch (Exception ex)
        {
            LogClipboardReadFailed(ex);
            return $"Error reading clipboard files: {ex.Message}";
        }
    }

    /// <summary>Lists available clipboard formats.</summary>
    [Description("List all data formats currently available in the clipboard. Useful for diagnosing what type of content the user has copied.")]
    public async Task<string> GetClipboardFormats(
        CancellationToken cancellationToken = default)
    {
        try
        {
            IReadOnlyList<string> formats = await _clipboard.GetAvailableFormatsAsync(cancellationToken).ConfigureAwait(false);
            // An empty list gets the empty message; otherwise format names are listed one per
            // line.
            if (formats.Count == 0)
            {
                return "Clipboard is empty (no formats available).";
            }

            return string.Create(CultureInfo.InvariantCulture, $"Clipboard has {formats.Count:N0} format(s):\n{string.Join('\n', formats)}");
        }
        catch (NotSupportedException)
        {
            return "Clipboard format enumeration is not supported on this platform.";
        }
        catch (Exception ex)
        {
            LogClipboardReadFailed(ex);
            return $"Error reading clipboard formats: {ex.Message}";
        }
    }

    /// <summary>
    /// The logging source generator supplies the body; the exception argument is attached to the
    /// log entry rather than placed in the message text.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Warning, Message = "Failed to read from clipboard")]
    private partial void LogClipboardReadFailed(Exception ex);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Failed to write to clipboard")]
    private partial void LogClipboardWriteFailed(Exception ex);

    /// <summary>
    /// Both boundary refusals and denylist refusals log through here, with path and reason kept as
    /// structured properties.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Warning, Message = "Clipboard image save to {Path} denied by the folder boundary: {Reason}")]
    private partial void LogSaveDenied(string path, string reason);
}
