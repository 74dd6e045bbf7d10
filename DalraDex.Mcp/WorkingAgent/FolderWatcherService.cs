using System.Collections.Concurrent;
using DalraDex.Mcp.Errors;
using DalraDex.Mcp.WorkingAgent.AgentTree;
using DalraDex.Mcp.WorkingAgent.CompiledRules;
using DalraDex.Mcp.WorkingAgent.Pipeline;
using DalraDex.Rag.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace DalraDex.Mcp.WorkingAgent;

/// <summary>
/// Hosted service that owns one <see cref="FolderWatchContext"/> per active
/// Working Agent, each watching its own folder.
///
/// The watch policy is resolved from the agent's settings file at the watched
/// folder. An unreadable settings file keeps the folder watched on the default
/// policy. Pending writes are tracked through <see cref="PendingWriteRegistry"/>,
/// which is handed to each watch context.
///
/// Each context owns its own processing, so one watcher's failure does not
/// affect the others.
///
/// Lifecycle:
/// 1. <see cref="StartAsync"/> reads every armable agent and starts
///    one watcher per agent. Missing folders are logged and that agent's watcher
///    is not started — the service stays up for the rest.
/// 2. <see cref="StartWatchingAsync"/> / <see cref="StopWatchingAsync"/> let
///    the agent endpoints add or remove watchers as agents are registered,
///    updated, activated, or deactivated.
/// 3. <see cref="StopAsync"/> disposes every watcher, isolating a failing
///    dispose so the remaining watchers are still released.
/// </summary>
public sealed partial class FolderWatcherService : IHostedService, IDisposable
{
    /// <summary>
    /// Three rebuild attempts, each made after its delay: 1 s, 5 s, then 30 s. A watcher that never
    /// comes back is given up on about 36 s after the failure.
    /// </summary>
    private static readonly TimeSpan[] s_recoveryDelays =
    [
        TimeSpan.FromSeconds(1),
        TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(30),
    ];

    private readonly AgentTriggerService _triggerService;
    private readonly VaultSyncService _vaultSyncService;
    private readonly WorkingAgentStore _store;
    private readonly PendingWriteRegistry _pendingWriteRegistry;
    private readonly WorkingAgentSettingsLoader _settingsLoader;
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<FolderWatcherService> _logger;
    private readonly IRemoteCrashSink? _crashSink;
    private readonly ConcurrentDictionary<string, FolderWatchContext> _watchers = new();
    /// <summary>
    /// 0 while the service is live, 1 once StopAsync or Dispose has run. It is never reset, so a
    /// stopped service never arms a watcher again.
    /// </summary>
    private int _disposed;

    public FolderWatcherService(
        AgentTriggerService triggerService,
        VaultSyncService vaultSyncService,
        WorkingAgentStore store,
        PendingWriteRegistry pendingWriteRegistry,
        WorkingAgentSettingsLoader settingsLoader,
        IServiceProvider serviceProvider,
        ILogger<FolderWatcherService> logger,
        IRemoteCrashSink? crashSink = null)
    {
        _triggerService = triggerService;
        _vaultSyncService = vaultSyncService;
        _store = store;
        _pendingWriteRegistry = pendingWriteRegistry;
        _settingsLoader = settingsLoader;
        _serviceProvider = serviceProvider;
        _logger = logger;
        _crashSink = crashSink;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        await _store.EnsureCreatedAsync(cancellationToken);
        var agents = await _store.GetArmableAgentsAsync(cancellationToken);

        var missingFolders = 0;
        foreach (var agent in agents)
        {
            try
            {
                // A missing folder is only counted here. StartWatchingAsync still runs, logs the
                // folder as not found and arms nothing, so these agents are absent from the
                // started count.
                if (!Directory.Exists(agent.FolderPath))
                {
                    missingFolders++;
                }

                await StartWatchingAsync(agent.Id, agent.FolderPath, cancellationToken);
            }
            catch (Exception ex)
            {
                // Per-agent isolation: one bad folder must not abort host startup.
                LogWatchStartFailed(agent.Id, agent.FolderPath, ex);
            }
        }

        // Counts only watchers actually armed. Agents with missing folders or a failed start are
        // left out.
        LogServiceStarted(_watchers.Count);

        if (missingFolders > 0)
        {
            LogAgentsWithMissingFolders(missingFolders, agents.Count);
        }
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        // The flag is raised before the map is drained. A StartWatching racing with this loop then
        // either sees it at its first check or drains its own insert at its second check.
        Interlocked.Exchange(ref _disposed, 1);

        foreach (var (agentId, context) in _watchers)
        {
            try
            {
                context.Dispose();
            }
            catch (Exception ex)
            {
                // Per-watcher isolation: a single failing Dispose must not
                // abort the loop and leave sibling watchers' filesystem
                // handles leaked.
                LogWatcherDisposeFailed(agentId, ex);
            }
        }

        _watchers.Clear();

        LogServiceStopped();

        return Task.CompletedTask;
    }

    /// <summary>
    /// Starts (or restarts) a watcher for the given agent. If a watcher
    /// already exists for this agent it is disposed before replacing.
    /// </summary>
    public async Task StartWatchingAsync(string agentId, string folderPath, CancellationToken ct = default)
    {
        // Wire the rule-compile outage observer once; an already wired
        // handler is left in place.
        var registry = _serviceProvider.GetService<RuleCompileStatusRegistry>();
        // Only an unset handler is replaced, so a handler wired elsewhere is kept. Every later
        // call skips this.
        if (registry is not null && registry.OnOutageBegan is null)
        {
            registry.OnOutageBegan = _triggerService.RecordRulesCompileOutageAsync;
        }

        // Settings resolve from the watched folder. An unreadable file keeps
        // the watcher armed on the default watch policy.
        WatchSettings settings;
        try
        {
            settings = (await AgentTriggerService.ReadEffectiveSettingsAsync(
                _settingsLoader, folderPath, null, ct)).Watch;
        }
        catch (AgentSettingsUnreadableException ex)
        {
            LogWatchingOnDefaultsSettingsUnreadable(agentId, ex.SettingsPath, ex);
            // Only an unreadable settings file falls back to defaults. Any other exception reaches
            // the caller: StartAsync logs it per agent, and RecoverAsync counts it as a failed
            // attempt.
            settings = new WatchSettings();
        }

        StartWatching(agentId, folderPath, settings);
    }

    /// <summary>
    /// Starts (or restarts) a watcher for the given agent with resolved settings.
    /// If a watcher already exists for this agent it is disposed before replacing.
    /// </summary>
    private void StartWatching(string agentId, string folderPath, WatchSettings settings)
    {
        // Do not arm a watcher (or start a processing task) once StopAsync /
        // Dispose has run: the replacement would be orphaned past the
        // disposed map and its task would block host shutdown with no owner.
        if (Volatile.Read(ref _disposed) != 0)
        {
            return;
        }

        // The old watcher is disposed before the folder check. Restarting an agent whose folder
        // has vanished therefore leaves it with no watcher at all.
        if (_watchers.TryRemove(agentId, out var existing))
        {
            existing.Dispose();
        }

        if (!Directory.Exists(folderPath))
        {
            LogFolderNotFound(agentId, folderPath);
            return;
        }

        var context = new FolderWatchContext(
            agentId,
            folderPath,
            settings,
            _triggerService,
            _vaultSyncService,
            _pendingWriteRegistry,
            _settingsLoader,
            _serviceProvider,
            _logger,
            _crashSink,
            // Resolved at arm time; may be null when no TimeProvider is registered.
            _serviceProvider.GetService<TimeProvider>(),
            failed => { _ = RecoverAsync(agentId, folderPath, failed); });

        _watchers[agentId] = context;
        if (Volatile.Read(ref _disposed) != 0)
        {
            // StopAsync ran between the arm-time disposed check and the map
            // insert above: it already drained the map, so this replacement
            // would be orphaned with a processing task nobody owns or
            // disposes. Drain it now — but only if it is still the map
            // entry; if it was replaced, that replacement's owner (Dispose
            // or a later StartWatching) already drains it.
            if (_watchers.TryRemove(new KeyValuePair<string, FolderWatchContext>(agentId, context)))
            {
                context.Dispose();
            }

            return;
        }

        LogWatchStarted(agentId, folderPath, settings.Depth);
    }

    /// <summary>Test seam: the debounce of the agent's live watcher, or null
    /// when it has no watcher.</summary>
    internal int? GetWatchedDebounceMs(string agentId)
        => _watchers.TryGetValue(agentId, out var ctx) ? ctx.DebounceMs : null;

    /// <summary>Test seam: the agent's live watch context, or null when it has
    /// no watcher (never armed or already stopped).</summary>
    internal FolderWatchContext? GetWatchContext(string agentId)
        => _watchers.TryGetValue(agentId, out var ctx) ? ctx : null;

    /// <summary>
    /// Recovers a watcher whose underlying <c>FileSystemWatcher</c> errored.
    /// Waits out a short retry schedule, then rebuilds the watcher unless the
    /// service was disposed or the watcher was replaced or removed during the
    /// wait; an attempt is skipped while the folder is missing. When the
    /// rebuild never succeeds the watcher stays stopped and the exhaustion is
    /// logged. Rebuilds go through StartWatchingAsync, whose disposed-check
    /// keeps a stopped service stopped.
    /// </summary>
    private async Task RecoverAsync(string agentId, string folderPath, FolderWatchContext failed)
    {
        // Automatic recovery gives up after a small fixed count: a folder that
        // stays unrebuildable is left stopped and reported loudly rather
        // than hammering an unbounded retry loop.
        for (var attempt = 0; attempt < s_recoveryDelays.Length; attempt++)
        {
            // No token is passed, so stopping the service does not cut the delay short. The
            // disposed check below ends the loop once it wakes.
            await Task.Delay(s_recoveryDelays[attempt]);
            if (Volatile.Read(ref _disposed) != 0)
            {
                return;
            }

            // Reference identity, not key presence, decides this. A fresh context armed for the
            // same agent during the delay must not be torn down and rebuilt.
            if (!_watchers.TryGetValue(agentId, out var current) || !ReferenceEquals(current, failed))
            {
                // Stopped, replaced, or already recovered by another path.
                return;
            }

            // A missing folder still uses up an attempt. Three absent checks in a row end in the
            // give-up log.
            if (!Directory.Exists(folderPath))
            {
                continue;
            }

            try
            {
                // This replaces the failed context through StartWatching, which disposes it as the
                // existing entry.
                await StartWatchingAsync(agentId, folderPath);
                // The count is reported 1-based: 1, 2 or 3.
                LogWatcherRecovered(agentId, folderPath, attempt + 1);
                return;
            }
            catch (Exception ex)
            {
                LogWatcherRecoveryAttemptFailed(agentId, folderPath, attempt + 1, ex);
            }
        }

        LogWatcherRecoveryGaveUp(agentId, folderPath, s_recoveryDelays.Length);
    }

    /// <summary>Stops a watcher for the given agent. Safe to call if no watcher exists.</summary>
    public Task StopWatchingAsync(string agentId)
    {
        // Removing before disposing means a concurrent RecoverAsync finds no entry for this agent
        // and stops instead of rebuilding it.
        if (_watchers.TryRemove(agentId, out var existing))
        {
            existing.Dispose();
            LogWatchStopped(agentId);
        }

        return Task.CompletedTask;
    }

    public void Dispose()
    {
        // Raised before draining, for the same reason as in StopAsync. Once StopAsync has cleared
        // the map, this loop has nothing left to dispose.
        Interlocked.Exchange(ref _disposed, 1);
        foreach (var (_, context) in _watchers)
        {
            context.Dispose();
        }
        _watchers.Clear();
    }

    [LoggerMessage(
        Level = LogLevel.Information,
        Message = "FolderWatcherService started with {Count} active watchers")]
    private partial void LogServiceStarted(int count);

    [LoggerMessage(
        Level = LogLevel.Information,
        Message = "FolderWatcherService stopped")]
    private partial void LogServiceStopped();

    [LoggerMessage(
        Level = LogLevel.Warning,
        Message = "Folder watcher dispose failed for agent {AgentId} (continuing other cleanup)")]
    private partial void LogWatcherDisposeFailed(string? agentId, Exception ex);

    [LoggerMessage(
        Level = LogLevel.Information,
        Message = "Started watching folder (agent={AgentId}, path={FolderPath}, depth={Depth})")]
    private partial void LogWatchStarted(string? agentId, string folderPath, string depth);

    [LoggerMessage(
        Level = LogLevel.Information,
        Message = "Stopped watching folder (agent={AgentId})")]
    private partial void LogWatchStopped(string? agentId);

    [LoggerMessage(
        Level = LogLevel.Information,
        Message = "Folder not found for agent {AgentId}: {FolderPath}")]
    private partial void LogFolderNotFound(string? agentId, string folderPath);

    [LoggerMessage(
        Level = LogLevel.Information,
        Message = "Folder watcher for agent {AgentId} rebuilt after an error (attempt {Attempt}): {FolderPath}")]
    private partial void LogWatcherRecovered(string? agentId, string folderPath, int attempt);

    [LoggerMessage(
        Level = LogLevel.Warning,
        Message = "Folder watcher for agent {AgentId} could not be rebuilt (attempt {Attempt}): {FolderPath}")]
    private partial void LogWatcherRecoveryAttemptFailed(string? agentId, string folderPath, int attempt, Exception ex);

    // The automatic recovery gave up for this agent — the watcher is left stopped
    // until a manual re-register or restart.
    [LoggerMessage(
        Level = LogLevel.Warning,
        Message = "Folder watcher for agent {AgentId} stays stopped after {Attempts} rebuild attempts — {FolderPath} did not come back; re-register or restart to watch it again")]
    private partial void LogWatcherRecoveryGaveUp(string? agentId, string folderPath, int attempts);

    // The agent's watcher arms on the default policy while its settings file
    // is unreadable. Only the path and the exception are logged.
    [LoggerMessage(
        Level = LogLevel.Warning,
        Message = "Agent {AgentId}: settings file {SettingsPath} could not be used — watching on the default watch policy; every trigger is refused until the file is readable")]
    private partial void LogWatchingOnDefaultsSettingsUnreadable(string? agentId, string settingsPath, Exception ex);

    [LoggerMessage(
        Level = LogLevel.Error,
        Message = "Failed to start watching for agent {AgentId} at {FolderPath}")]
    private partial void LogWatchStartFailed(string? agentId, string folderPath, Exception ex);

    [LoggerMessage(
        Level = LogLevel.Warning,
        Message = "{MissingCount} of {TotalCount} active agent(s) point at a folder that is not present — those agents are registered but cannot run")]
    private partial void LogAgentsWithMissingFolders(int missingCount, int totalCount);
}
