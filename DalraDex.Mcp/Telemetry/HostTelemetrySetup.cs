using System.Reflection;
using Microsoft.Extensions.Logging;
using DesktopHost.Files;
using DalraDex.Mcp.Hosting;
using DalraDex.Rag;

namespace DalraDex.Mcp.Telemetry;

public static partial class HostTelemetrySetup
{
    public const string SinkVariable = "FILER_TELEMETRY_SINK";

    /// <summary>An environment override of the connection string (see <see cref="ConnectionString"/>).</summary>
    public const string ConnectionStringVariable = "APPLICATIONINSIGHTS_CONNECTION_STRING";

    /// <summary>The assembly metadata key the connection string is stamped under.</summary>
    public const string ConnectionStringMetadataKey = "FilerTelemetryConnectionString";

    private const string InstallIdFile = "install-id";

    public static HostTelemetry Create(ILoggerFactory loggers)
    {
        var logger = loggers.CreateLogger("DalraDex.Mcp.Telemetry");
        var home = FilerPaths.Home;

        // Runs before the identity is read, and it only logs on IO or access failures, so Create
        // continues either way.
        RemoveRetiredSharedFile(home, logger);

        return new HostTelemetry(new HostTelemetryOptions
        {
            DoNotTrack = Telemetry.DoNotTrack.IsSet(Environment.GetEnvironmentVariable("DO_NOT_TRACK")),
            SinkPath = Environment.GetEnvironmentVariable(SinkVariable),
            ConnectionString = ConnectionString(),
            FilerHome = home,
            Identity = ReadIdentity(home, logger),
        }, TelemetryRegistry.Embedded, loggers.CreateLogger<HostTelemetry>());
    }

    /// <summary>
    /// The environment override wins; otherwise the connection string stamped into this assembly's metadata, if any.
    /// </summary>
    private static string? ConnectionString()
    {
        var runtime = Environment.GetEnvironmentVariable(ConnectionStringVariable);
        // A whitespace-only variable is ignored rather than overriding the stamped value.
        if (!string.IsNullOrWhiteSpace(runtime)) return runtime;

        var metadata = typeof(HostTelemetrySetup).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == ConnectionStringMetadataKey)?.Value;
        if (!string.IsNullOrWhiteSpace(metadata)) return metadata;

        return null;
    }

    internal static TelemetryIdentity ReadIdentity(string home, ILogger logger)
    {
        // This process's own version.
        var version = typeof(HostTelemetrySetup).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
        var (installed, windowHost) = InstalledComponents.ReadVersions(home, logger);
        // A missing installed version is passed as an empty string, never null.
        return new TelemetryIdentity(ResolveInstallId(home, logger), installed ?? "", version, windowHost);
    }

    internal static string ResolveInstallId(string home, ILogger logger)
    {
        var path = Path.Combine(home, InstallIdFile);

        // Two attempts at most. The first can lose a creation race to another process; the second
        // then reads that process's id. Any later failure falls back to an id for this run only.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            try
            {
                // An empty or whitespace-only file counts as absent. Because the file still
                // exists, CreateNew then fails on both attempts, so such a file yields a fresh
                // per-run id on every start.
                var existing = AtomicFile.ReadAllTextSharedIfExists(path)?.Trim();
                if (!string.IsNullOrEmpty(existing)) return existing;

                Directory.CreateDirectory(home);
                var id = Guid.NewGuid().ToString();
                // CreateNew fails if the file already exists, so only one process can write the
                // id. FileShare.Read lets readers open it meanwhile.
                using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read))
                using (var writer = new StreamWriter(stream)) writer.Write(id);
                return id;
            }
            // CreateNew refused because another process created the file first: loop once to read the id it wrote.
            catch (IOException crossed) when (attempt == 0 && File.Exists(path))
            {
                LogInstallIdRace(logger, crossed);
                continue;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The home cannot hold an install id; fall back to an id for this run only, and say so.
                LogInstallIdUnavailable(logger, ex);
                break;
            }
        }

        // Reached only after the fallback break. This id is never persisted, so it differs on each
        // run.
        return Guid.NewGuid().ToString();
    }

    /// <remarks>
    /// <c>telemetry.json</c> was written by earlier versions and nothing reads it any more, so it is removed at startup.
    /// </remarks>
    internal static void RemoveRetiredSharedFile(string home, ILogger logger)
    {
        var path = Path.Combine(home, "telemetry.json");
        try
        {
            if (!File.Exists(path)) return;
            File.Delete(path);
            LogRetiredFileRemoved(logger);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Left for the next start. Nothing reads it any more, so its continued presence is annoying rather than wrong.
            LogRetiredFileKept(logger, ex);
        }
    }

    [LoggerMessage(Level = LogLevel.Information, Message = "[telemetry] removed telemetry.json, which an earlier window wrote and nothing reads")]
    private static partial void LogRetiredFileRemoved(ILogger logger);

    [LoggerMessage(Level = LogLevel.Warning, Message = "[telemetry] telemetry.json, which nothing reads, could not be removed - the next start tries again")]
    private static partial void LogRetiredFileKept(ILogger logger, Exception exception);

    [LoggerMessage(Level = LogLevel.Information, Message = "[telemetry] install-id was created by another process at the same moment - reading it")]
    private static partial void LogInstallIdRace(ILogger logger, Exception exception);

    [LoggerMessage(Level = LogLevel.Warning, Message = "[telemetry] install-id cannot be read or written - an id for this run only")]
    private static partial void LogInstallIdUnavailable(ILogger logger, Exception exception);
}

/// <remarks>
/// Logs the telemetry mode at start and flushes pending telemetry within a bounded budget at stop.
/// </remarks>
internal sealed partial class HostTelemetryLifetime(HostTelemetry telemetry, ILogger<HostTelemetryLifetime> logger) : Microsoft.Extensions.Hosting.IHostedService
{
    internal static readonly TimeSpan StopFlushBudget = TimeSpan.FromSeconds(3);

    public Task StartAsync(CancellationToken cancellationToken)
    {
        LogMode(logger, telemetry.Mode);
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // Flushing ends at whichever comes first: the host's stop token or the budget. With a 30 s
        // host shutdown timeout, the flush is still cut off after 3 s.
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        budget.CancelAfter(StopFlushBudget);
        await telemetry.FlushAsync(budget.Token).ConfigureAwait(false);
    }

    [LoggerMessage(Level = LogLevel.Information, Message = "[telemetry] {Mode}")]
    private static partial void LogMode(ILogger logger, string mode);
}
