using System.Diagnostics;
using System.Globalization;
using Microsoft.Extensions.Logging;

namespace Filer.Launcher.Services;

/// <summary>Names of the launcher's own telemetry events.</summary>
public static class LauncherTelemetryEvents
{
    /// <summary>How long start-up took: preparation before the host, then the host to ready.</summary>
    public const string StartupPhases = "launcher_startup_phases";

    /// <summary>A staged update set was put in place.</summary>
    public const string UpdatePromoted = "update_promoted";
}

/// <summary>
/// Where the launcher's events, exceptions and crashes go: its log, and for crashes also the
/// crash log under <c>~/.filer/logs</c> that outlives a launcher that cannot log any more.
/// </summary>
public sealed class LauncherEventSink
{
    private readonly ILogger _logger;
    private readonly string _crashDir;
    private readonly Stopwatch _session = Stopwatch.StartNew();
    private readonly Lock _crashGate = new();

    public LauncherEventSink(ILogger logger, string filerHome)
    {
        _logger = logger;
        _crashDir = Path.Combine(filerHome, "logs");
    }

    /// <summary>Seconds since this launcher session began.</summary>
    public double SessionDurationSeconds => _session.Elapsed.TotalSeconds;

    public void LogEvent(string name, Dictionary<string, string>? props = null) =>
        _logger.LogInformation("[event] {Event} {Properties}", name, Format(props));

    public void TrackEvent(string name, Dictionary<string, string>? props) => LogEvent(name, props);

    public void LogException(Exception exception, string context) =>
        _logger.LogError(exception, "[exception] {Context}", context);

    public void TrackCrash(string kind, string message, string? stackTrace = null,
        Dictionary<string, string>? properties = null)
    {
        _logger.LogError("[crash] {Kind}: {Message} {Properties}", kind, message, Format(properties));
        var line = $"{DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)} {kind}: {message} {Format(properties)}"
            + (stackTrace is null ? "" : Environment.NewLine + stackTrace) + Environment.NewLine;
        try
        {
            lock (_crashGate)
            {
                Directory.CreateDirectory(_crashDir);
                File.AppendAllText(Path.Combine(_crashDir, $"launcher-crash-{DateTime.UtcNow:yyyy-MM-dd}.log"), line);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogDebug(ex, "The crash log could not be written");
        }
    }

    private static string Format(Dictionary<string, string>? props) =>
        props is null || props.Count == 0 ? "" : string.Join(" ", props.Select(p => p.Key + "=" + p.Value));
}
