using DalraDex.Mcp.WorkingAgent;
using DalraDex.Rag;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace DalraDex.Mcp.Versions;

/// <summary>
/// Daily version-store retention sweep (FILE-VERSIONS-1 L4).
/// </summary>
/// <remarks>
/// The L2 prune primitive, but called on a schedule instead of on demand. The
/// stores to sweep are every registered working-agent folder's own store plus
/// the profile-home fallback (<c>versions</c> under the profile home) —
/// derived from the agent registry rather than tracked separately, so a newly
/// registered folder is covered automatically.
/// </remarks>
public sealed partial class VersionRetentionService(
    FileVersionService versions,
    WorkingAgentStore agents,
    ILogger<VersionRetentionService> logger) : BackgroundService
{
    /// <summary>Wait before the first sweep, so startup stays quiet.</summary>
    public static readonly TimeSpan FirstSweepDelay = TimeSpan.FromMinutes(2);

    /// <summary>Sweep interval — once a day.</summary>
    public static readonly TimeSpan Interval = TimeSpan.FromDays(1);

    /// <summary>Default age cap the sweep prunes towards.</summary>
    public const string MaxAge = "30d";

    /// <summary>Default size cap the sweep prunes towards.</summary>
    public const string MaxSize = "500MB";

    /// <inheritdoc />
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Without the engine, no store can be pruned. The service ends at once and never schedules
        // a sweep.
        if (!versions.IsAvailable)
        {
            LogUnavailable(logger);
            return;
        }

        try
        {
            // Cancellation during this delay or while waiting for a tick throws
            // OperationCanceledException. The filter below turns that into a quiet exit.
            await Task.Delay(FirstSweepDelay, stoppingToken);

            using var timer = new PeriodicTimer(Interval);
            // do-while runs the first sweep right after the delay, because the timer's first tick
            // only comes a full Interval later. Stores are re-read on each pass, so newly
            // registered folders are picked up.
            do
            {
                var stores = await StoresAsync(stoppingToken);
                await SweepAsync(stores, stoppingToken);
            }
            while (await timer.WaitForNextTickAsync(stoppingToken));
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // Host is shutting down — exit quietly.
        }
    }

    /// <summary>The distinct version-store roots worth sweeping, agent folders first.</summary>
    internal async Task<IReadOnlyList<string>> StoresAsync(
        CancellationToken ct, string? profileHome = null)
    {
        var entries = await agents.GetAllAgentsAsync(ct);
        var candidates = entries
            .Select(a => FileVersionService.StoreFor(a.FolderPath))
            .Append(System.IO.Path.Combine(profileHome ?? FilerPaths.Home, "versions"));

        // The case-insensitive Distinct collapses agents that share a folder. Stores not yet
        // created on disk are dropped, so an empty registry with no fallback directory yields an
        // empty list.
        return candidates.Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(Directory.Exists)
            .ToList();
    }

    /// <summary>One sweep over the given stores, logging what each pruned.</summary>
    internal async Task SweepAsync(IReadOnlyList<string> stores, CancellationToken ct)
    {
        LogSweep(logger, stores.Count);
        foreach (var store in stores)
        {
            try
            {
                var reply = await versions.PruneAsync(store, MaxAge, MaxSize, ct);
                // Stores where nothing was freed are not logged.
                if (reply.FreedBytes > 0)
                {
                    LogPruned(logger, store, reply.FreedBytes, reply.TotalBytes);
                }
            }
            catch (FileVersionException ex)
            {
                // A failing store is a per-store problem, not a reason to
                // abandon the rest of the sweep.
                LogPruneFailed(logger, store, ex.Code, ex.Message);
            }
        }
    }

    /// <summary>
    /// This text repeats MaxAge and MaxSize by hand, so it must change along with them.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Information,
        Message = "FILE-VERSIONS-1: pruning {Count} version store(s) (older than 30d, over 500MB)")]
    private static partial void LogSweep(ILogger logger, int count);

    [LoggerMessage(Level = LogLevel.Information,
        Message = "FILE-VERSIONS-1: no bundled engine — version stores are not pruned")]
    private static partial void LogUnavailable(ILogger logger);

    [LoggerMessage(Level = LogLevel.Information,
        Message = "FILE-VERSIONS-1: pruned {Store} — freed {Freed} bytes, {Total} bytes kept")]
    private static partial void LogPruned(ILogger logger, string store, long freed, long total);

    [LoggerMessage(Level = LogLevel.Warning,
        Message = "FILE-VERSIONS-1: pruning {Store} failed ({Code}): {Message}")]
    private static partial void LogPruneFailed(ILogger logger, string store, string code, string message);
}
