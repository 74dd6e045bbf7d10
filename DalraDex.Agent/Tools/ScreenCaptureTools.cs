/*
 * Saves screenshots of the whole screen, a rectangle, a titled window or one monitor to PNG files
 * and reports the path, the image size and the byte count. Each public method checks its
 * arguments, asks TryResolveOutputPath for an allowed destination, captures through the injected
 * IScreen, saves, logs and formats the result. A destination is an explicit path, else a
 * timestamped file under the boundary's AgentRoot, else one in the configured default folder or
 * the temp folder. Failures come back as strings starting with Error instead of thrown exceptions,
 * and a refused path stops the call before any capture.
 */
using System.ComponentModel;
using System.Globalization;

using DalraDex.Agent.Options;
using DalraDex.Security;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using SystemHarness;

namespace DalraDex.Agent.Tools;

/// <summary>
/// Agent-facing screen capture tools. Exposes IScreen capabilities for taking
/// screenshots of the entire screen, a specific region, a named window, or a
/// specific monitor. All captures are saved to PNG files and the File path is returned.
/// </summary>
public sealed partial class ScreenCaptureTools(
    IScreen screen,
    IOptions<FilerScreenOptions> options,
    ILogger<ScreenCaptureTools> logger,
    FolderBoundary? boundary = null)
{
    /// <summary>Folder under the agent root where captures land by default.</summary>
    public const string DefaultCaptureSubdirectory = ".filer/artifacts/captures";

    private readonly IScreen _screen = screen;
    /// <summary>
    /// Read once in the constructor, so DefaultOutputDir stays fixed for the life of this instance.
    /// </summary>
    private readonly FilerScreenOptions _options = options.Value;
    private readonly ILogger<ScreenCaptureTools> _logger = logger;
    /// <summary>
    /// When null, paths are only normalized by PathHelper and no write boundary applies, but the
    /// denylist check still runs.
    /// </summary>
    private readonly FolderBoundary? _boundary = boundary;

    /// <summary>Takes a screenshot of the whole screen (all monitors).</summary>
    [Description(
        "Take a screenshot of the entire screen and save it to a file. " +
        "Returns the file path and image dimensions.")]
    public async Task<string> CaptureScreen(
        [Description("Output file path (PNG). If omitted, a timestamped file is created in the default output directory.")]
        string? outputPath = null,
        CancellationToken cancellationToken = default)
    {
        // The try also covers TryResolveOutputPath, so an IO failure while creating the output
        // folder reaches the general catch and is logged as a capture failure.
        try
        {
            if (!TryResolveOutputPath(outputPath, "screen", out string path, out string denied))
            {
                return denied;
            }

            // The return sits inside the using scope, so FormatResult reads Width, Height and
            // Bytes before the screenshot is disposed.
            using var shot = await _screen.CaptureAsync(cancellationToken: cancellationToken);
            await shot.SaveAsync(path, cancellationToken);

            LogScreenCaptured(_logger, path);
            return FormatResult(path, shot);
        }
        catch (NotSupportedException ex)
        {
            // Caught ahead of the general handler, so an unsupported platform is reported without
            // a warning log entry.
            return $"Error: Screen capture is not supported on this platform. ({ex.Message})";
        }
        catch (Exception ex)
        {
            LogCaptureFailed(_logger, ex);
            return $"Error capturing screen: {ex.Message}";
        }
    }

    /// <summary>Captures a screenclip of a rectangular region.</summary>
    [Description(
        "Capture a rectangular region of the screen and save it to a file. " +
        "Coordinates are in pixels from the top-left corner of the primary monitor.")]
    public async Task<string> CaptureScreenRegion(
        [Description("Left edge X coordinate in pixels")]
        int x,
        [Description("Top edge Y coordinate in pixels")]
        int y,
        [Description("Width of the region in pixels")]
        int width,
        [Description("Height of the region in pixels")]
        int height,
        [Description("Output file path (PNG). If omitted, a timestamped file is created.")]
        string? outputPath = null,
        CancellationToken cancellationToken = default)
    {
        // A zero or negative size is refused before any path work; x and y are not checked here
        // and reach CaptureRegionAsync exactly as given.
        if (width <= 0 || height <= 0)
        {
            return $"Error: Width and height must be positive (got {width}×{height}).";
        }

        try
        {
            if (!TryResolveOutputPath(outputPath, "region", out string path, out string deniedRegion))
            {
                return deniedRegion;
            }

            using var shot = await _screen.CaptureRegionAsync(x, y, width, height, cancellationToken);
            await shot.SaveAsync(path, cancellationToken);

            LogScreenCaptured(_logger, path);
            return FormatResult(path, shot);
        }
        catch (NotSupportedException ex)
        {
            return $"Error: Region capture is not supported on this platform. ({ex.Message})";
        }
        catch (Exception ex)
        {
            LogCaptureFailed(_logger, ex);
            return $"Error capturing region: {ex.Message}";
        }
    }

    /// <summary>Captures an app window by title.</summary>
    [Description(
        "Capture a specific application window by its title and save it to a file. " +
        "Use a partial title match (case-insensitive). If multiple windows match, the foremost one is captured.")]
    public async Task<string> CaptureWindow(
        [Description("Window title or partial title to match (e.g., 'Notepad', 'Chrome')")]
        string titleOrHandle,
        [Description("Output file path (PNG). If omitted, a timestamped file is created.")]
        string? outputPath = null,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(titleOrHandle))
        {
            return "Error: Window title cannot be empty.";
        }

        try
        {
            if (!TryResolveOutputPath(outputPath, "window", out string path, out string deniedWindow))
            {
                return deniedWindow;
            }

            using var shot = await _screen.CaptureWindowAsync(titleOrHandle, cancellationToken);
            await shot.SaveAsync(path, cancellationToken);

            LogScreenCaptured(_logger, path);
            return FormatResult(path, shot);
        }
        catch (ArgumentException)
        {
            // Every ArgumentException raised inside the try, not only one from CaptureWindowAsync,
            // is reported with this no-match message.
            return $"Error: No window found matching '{titleOrHandle}'.";
        }
        catch (NotSupportedException ex)
        {
            return $"Error: Window capture is not supported on this platform. ({ex.Message})";
        }
        catch (Exception ex)
        {
            LogCaptureFailed(_logger, ex);
            return $"Error capturing window '{titleOrHandle}': {ex.Message}";
        }
    }

    /// <summary>Captures one monitor (0 = primary).</summary>
    [Description(
        "Capture a specific monitor by its index and save it to a file. " +
        "Monitor 0 is the primary monitor. Returns the file path and image dimensions.")]
    public async Task<string> CaptureMonitor(
        [Description("Zero-based monitor index (0 = primary monitor)")]
        int monitorIndex = 0,
        [Description("Output file path (PNG). If omitted, a timestamped file is created.")]
        string? outputPath = null,
        CancellationToken cancellationToken = default)
    {
        // Only the lower bound is checked here; an index past the last monitor is left to
        // CaptureMonitorAsync, and whatever it throws goes to the catches below. Index 1 gives
        // file names such as monitor1-<timestamp>.png.
        if (monitorIndex < 0)
        {
            return $"Error: Monitor index must be non-negative (got {monitorIndex}).";
        }

        try
        {
            if (!TryResolveOutputPath(outputPath, $"monitor{monitorIndex}", out string path, out string denied))
            {
                return denied;
            }

            using var shot = await _screen.CaptureMonitorAsync(monitorIndex, cancellationToken: cancellationToken);
            await shot.SaveAsync(path, cancellationToken);

            LogScreenCaptured(_logger, path);
            return FormatResult(path, shot);
        }
        catch (NotSupportedException ex)
        {
            return $"Error: Monitor capture is not supported on this platform. ({ex.Message})";
        }
        catch (Exception ex)
        {
            LogCaptureFailed(_logger, ex);
            return $"Error capturing monitor {monitorIndex}: {ex.Message}";
        }
    }

    /// <summary>
    /// Returns true with a normalized, allowed path whose folder exists, or false with path empty
    /// and denied holding the message for the caller. For example, with no outputPath and an
    /// AgentRoot of /work, a region capture resolves to
    /// /work/.filer/artifacts/captures/region-yyyyMMdd-HHmmss.png before normalization.
    /// </summary>
    private bool TryResolveOutputPath(string? outputPath, string prefix, out string path, out string denied)
    {
        string requested;
        if (!string.IsNullOrWhiteSpace(outputPath))
        {
            requested = outputPath;
        }
        else if (_boundary?.AgentRoot is { } agentRoot)
        {
            // The stamp uses local time to the second, so two captures with the same prefix in one
            // second get the same file name.
            requested = Path.Combine(agentRoot, DefaultCaptureSubdirectory, $"{prefix}-{DateTimeOffset.Now:yyyyMMdd-HHmmss}.png");
        }
        else
        {
            // With no boundary and no DefaultOutputDir set, files land in the system temp folder.
            requested = Path.Combine(_options.DefaultOutputDir ?? Path.GetTempPath(), $"{prefix}-{DateTimeOffset.Now:yyyyMMdd-HHmmss}.png");
        }

        try
        {
            // The catch below shows that normalization refusals arrive as
            // InvalidOperationException, and its message is handed back as the refusal text.
            path = _boundary is null
                ? PathHelper.NormalizePath(requested, null)
                : _boundary.NormalizeWritePath(requested);
        }
        catch (InvalidOperationException fence)
        {
            LogCaptureDenied(_logger, requested, fence.Message);
            // Out parameters must be assigned on every return path, so failures set path to empty.
            path = string.Empty;
            denied = $"Error: {fence.Message}";
            return false;
        }

        // The denylist is checked against the normalized path, while the log and the refusal
        // message quote the path as it was requested.
        var reason = PathDenylist.GetDenialReason(path);
        if (reason is not null)
        {
            LogCaptureDenied(_logger, requested, reason);
            path = string.Empty;
            denied = $"Error: {PathDenylist.RefusalMessage(requested, reason)}";
            return false;
        }

        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
        {
            // Creates every missing parent and does nothing if the folder exists; it runs before
            // capture, so a failed capture can leave an empty folder behind.
            Directory.CreateDirectory(directory);
        }

        denied = string.Empty;
        return true;
    }

    /// <summary>
    /// Invariant culture keeps the N0 grouping fixed, so a 1234567-byte image always reads
    /// 1,234,567 bytes.
    /// </summary>
    private static string FormatResult(string path, Screenshot shot) =>
        string.Create(CultureInfo.InvariantCulture, $"Screenshot saved ({shot.Width}×{shot.Height}, {shot.Bytes.Length:N0} bytes): {path}");

    [LoggerMessage(
        Level = LogLevel.Debug,
        Message = "Screen captured: {Path}")]
    private static partial void LogScreenCaptured(ILogger logger, string path);

    /// <summary>
    /// The exception goes in as its own argument, so the log entry records its type and stack
    /// trace, not just the message.
    /// </summary>
    [LoggerMessage(
        Level = LogLevel.Warning,
        Message = "Screen capture failed")]
    private static partial void LogCaptureFailed(ILogger logger, Exception ex);

    /// <summary>
    /// Called with the requested path, not the normalized one, for both boundary and denylist
    /// refusals.
    /// </summary>
    [LoggerMessage(
        Level = LogLevel.Warning,
        Message = "Screen capture refused (HD-181): {Path} — {Reason}")]
    private static partial void LogCaptureDenied(ILogger logger, string path, string reason);
}
