using System.Text.Json;
using System.Text.Json.Nodes;
using DesktopHost.Files;
using Microsoft.Extensions.Logging;

namespace DalraDex.Mcp.Telemetry;

/// <summary>
/// What the person agreed to send, read from the window's settings file <c>ui-config.json</c> in the Filer
/// home (<c>sendUsageData</c>, <c>sendErrorDiagnostics</c>; absent = not agreed). Core events are operational
/// and always allowed; DO_NOT_TRACK is decided before this, by <see cref="DoNotTrack"/>. The file is read again
/// when it changes, so a choice takes effect without a restart.
/// </summary>
public sealed partial class TelemetryConsent
{
    private const string FileName = "ui-config.json";

    private readonly string _path;
    private readonly ILogger _logger;
    private readonly Lock _gate = new();
    private DateTime _readStamp = DateTime.MinValue;
    private (bool Usage, bool Diagnostics) _choice;

    public TelemetryConsent(string filerHome, ILogger logger)
    {
        _path = Path.Combine(filerHome, FileName);
        _logger = logger;
    }

    public bool Allows(TelemetryTier tier) => tier switch
    {
        TelemetryTier.Core => true,
        TelemetryTier.Usage => Current().Usage,
        _ => Current().Diagnostics,
    };

    private (bool Usage, bool Diagnostics) Current()
    {
        // Read outside the lock; the file is parsed again only when its write time changes. A file
        // missing from the start is never read, so both choices stay off.
        var stamp = File.Exists(_path) ? File.GetLastWriteTimeUtc(_path) : DateTime.MinValue;
        lock (_gate)
        {
            if (stamp == _readStamp)
                return _choice;
            // The stamp is taken before the read, so a failed read is retried only after the file
            // changes again.
            _readStamp = stamp;
            // Reset first, so any failure below leaves usage and diagnostics off.
            _choice = (false, false);
            try
            {
                if (AtomicFile.ReadAllTextSharedIfExists(_path) is { } text
                    && JsonNode.Parse(text) is JsonObject config)
                {
                    _choice = (IsTrue(config["sendUsageData"]), IsTrue(config["sendErrorDiagnostics"]));
                }
            }
            catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
            {
                LogUnreadable(_logger, ex);
            }
            return _choice;
        }
    }

    /// <summary>
    /// Only a JSON boolean true counts; a missing key or any other value means not agreed.
    /// </summary>
    private static bool IsTrue(JsonNode? node) =>
        node is JsonValue value && value.TryGetValue<bool>(out var b) && b;

    [LoggerMessage(Level = LogLevel.Warning, Message = "[telemetry] ui-config.json could not be read; usage and diagnostics stay off")]
    private static partial void LogUnreadable(ILogger logger, Exception exception);
}

/// <summary>The DO_NOT_TRACK convention: any value but empty, "0" or "false" turns telemetry off.</summary>
public static class DoNotTrack
{
    /// <summary>
    /// Whitespace-only counts as unset and values are trimmed; "1" or "yes" turn telemetry off,
    /// "fAlse" also does.
    /// </summary>
    public static bool IsSet(string? value) =>
        !string.IsNullOrWhiteSpace(value)
        && value.Trim() is not ("0" or "false" or "FALSE" or "False");
}
