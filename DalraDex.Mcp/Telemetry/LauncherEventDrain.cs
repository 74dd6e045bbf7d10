using System.Globalization;
using DalraDex.Rag;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace DalraDex.Mcp.Telemetry;

/// <summary>
/// Sends on what the launcher could not send itself: the crash lines its event sink appends to
/// <c>logs/launcher-crash-*.log</c> (<c>&lt;UTC time&gt; &lt;kind&gt;: &lt;message&gt;</c>). Once at the host's start, each
/// line newer than the last one drained goes out as a launcher exception; the time of the newest is kept in
/// <c>logs/launcher-crash.drained</c>, so a line is sent once. The log files themselves stay for the support bundle.
/// </summary>
public sealed partial class LauncherEventDrain(HostTelemetry telemetry, ILogger<LauncherEventDrain> logger) : IHostedService
{
    private const string MarkFile = "launcher-crash.drained";

    public Task StartAsync(CancellationToken cancellationToken)
    {
        try
        {
            Drain(FilerPaths.In("logs"));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            LogDrainFailed(logger, ex);
        }
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    internal int Drain(string logDir)
    {
        if (!Directory.Exists(logDir))
            return 0;
        var markPath = Path.Combine(logDir, MarkFile);
        // A missing or unreadable mark means every line is sent.
        var since = File.Exists(markPath)
            && DateTime.TryParse(File.ReadAllText(markPath).Trim(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var mark)
                ? mark : DateTime.MinValue;
        var newest = since;
        var sent = 0;
        // The mark tracks the newest time seen, not the last line read, so file order does not
        // affect it.
        foreach (var file in Directory.GetFiles(logDir, "launcher-crash-*.log").Order(StringComparer.Ordinal))
        {
            foreach (var line in File.ReadLines(file))
            {
                var space = line.IndexOf(' ');
                var colon = line.IndexOf(": ", StringComparison.Ordinal);
                // Expected shape is "time kind: message"; a line without a space before ": " or
                // with an unparsable time is skipped and never sent.
                if (space <= 0 || colon <= space
                    || !DateTime.TryParse(line[..space], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var at)
                    || at <= since)
                    continue;
                telemetry.TrackRemoteException("filer-launcher", line[(space + 1)..colon], "Error", line[(colon + 2)..], null, null);
                if (at > newest)
                    newest = at;
                sent++;
            }
        }
        // Written only when something was sent, in round-trip format so the parse above reads it
        // back exactly.
        if (sent > 0)
            File.WriteAllText(markPath, newest.ToString("o", CultureInfo.InvariantCulture));
        return sent;
    }

    [LoggerMessage(Level = LogLevel.Warning, Message = "[telemetry] the launcher's crash log could not be drained")]
    private static partial void LogDrainFailed(ILogger logger, Exception exception);
}
