/*
 * Each event passes through OnEvent, which drops events after disposal, anything under .filer,
 * directories and ignored paths. It then attributes the change through the pending-write registry
 * and merges it into _batch under _gate. The trailing window then calls Flush, which swaps the
 * batch out and hands it to DispatchAsync. DispatchAsync runs the vault sync before the trigger,
 * and a failure in one does not stop the other. Edits to AGENTS.md take a separate path through
 * RecompileAsync, which has its own debounce slot. Dispose sets _disposed, and both event handling
 * and Flush check that flag.
 */
using DalraDex.Mcp.Errors;
using DalraDex.Mcp.WorkingAgent.AgentTree;
using DalraDex.Mcp.WorkingAgent.CompiledRules;
using DalraDex.Mcp.WorkingAgent.Pipeline;
using DalraDex.Rag.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileSystemGlobbing;
using Microsoft.Extensions.Logging;

namespace DalraDex.Mcp.WorkingAgent;

/// <summary>
/// One agent's folder watch: a <see cref="FileSystemWatcher"/> whose events are gathered into
/// a batch (one change per path, the latest kind and the attributed origin kept) until the
/// folder has been quiet for the debounce window, then handed to the vault sync and to
/// <see cref="AgentTriggerService.HandleTriggerAsync"/> as one file event. A change the host
/// itself registered as a pending write carries that write's cascade origin. A change to the
/// folder's AGENTS.md recompiles its rules instead of triggering a run.
/// </summary>
internal sealed partial class FolderWatchContext : IDisposable
{
    private readonly string _agentId;
    private readonly string _folder;
    private readonly WatchSettings _settings;
    private readonly AgentTriggerService _triggerService;
    private readonly VaultSyncService _vaultSync;
    private readonly PendingWriteRegistry _pendingWrites;
    private readonly WorkingAgentSettingsLoader _settingsLoader;
    private readonly IServiceProvider _services;
    private readonly ILogger _logger;
    private readonly IRemoteCrashSink? _crashSink;
    private readonly Action<FolderWatchContext> _onFailed;
    private readonly Matcher? _ignore;
    private readonly FileSystemWatcher _watcher;
    private readonly TrailingBatchWindow _window;
    /// <summary>
    /// This slot debounces recompiles apart from the file batch. RecompileAsync treats a null token
    /// from Restart as "do not compile".
    /// </summary>
    private readonly DebounceSlot _compileSlot = new();
    /// <summary>
    /// _gate guards every read and replacement of _batch, since both OnEvent and the window's Flush
    /// callback touch it.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Keys compare ignoring case, so "A.txt" and "a.txt" merge into one entry.
    /// </summary>
    private Dictionary<string, FileChangeInfo> _batch = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// This is an int rather than a bool so Dispose can flip it with Interlocked.Exchange and
    /// readers can use Volatile.Read.
    /// </summary>
    private int _disposed;

    public FolderWatchContext(
        string agentId,
        string folder,
        WatchSettings settings,
        AgentTriggerService triggerService,
        VaultSyncService vaultSync,
        PendingWriteRegistry pendingWrites,
        WorkingAgentSettingsLoader settingsLoader,
        IServiceProvider services,
        ILogger logger,
        IRemoteCrashSink? crashSink,
        TimeProvider? time,
        Action<FolderWatchContext> onFailed)
    {
        _agentId = agentId;
        _folder = Path.GetFullPath(folder);
        _settings = settings;
        _triggerService = triggerService;
        _vaultSync = vaultSync;
        _pendingWrites = pendingWrites;
        _settingsLoader = settingsLoader;
        _services = services;
        _logger = logger;
        _crashSink = crashSink;
        _onFailed = onFailed;

        // The matcher is built only when patterns exist; a null _ignore means nothing is filtered.
        if (settings.IgnorePatterns is { Count: > 0 } patterns)
        {
            _ignore = new Matcher(StringComparison.OrdinalIgnoreCase);
            _ignore.AddIncludePatterns(patterns);
        }

        // A zero or negative setting falls back to 500 ms before clamping. For example, DebounceMs
        // = -1 becomes 500 and then stays 500 if that lies inside DebounceRangeMs.
        DebounceMs = Math.Clamp(settings.DebounceMs <= 0 ? 500 : settings.DebounceMs,
            WatchSettings.DebounceRangeMs.Min, WatchSettings.DebounceRangeMs.Max);
        var quiet = TimeSpan.FromMilliseconds(DebounceMs);
        // The window gets the quiet span and a span ten times longer, for example 500 ms and 5 s.
        // Flush is its callback.
        _window = new TrailingBatchWindow(time ?? TimeProvider.System, quiet, quiet * 10, _ => Flush());

        _watcher = new FileSystemWatcher(_folder)
        {
            IncludeSubdirectories = !string.Equals(settings.Depth, "shallow", StringComparison.OrdinalIgnoreCase),
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.Size,
        };
        _watcher.Created += (_, e) => OnEvent(e.FullPath, "Created");
        _watcher.Changed += (_, e) => OnEvent(e.FullPath, "Changed");
        _watcher.Deleted += (_, e) => OnEvent(e.FullPath, "Deleted");
        // A rename becomes a delete of the old path and a create of the new one. Each half then
        // coalesces with earlier changes to that path in the batch.
        _watcher.Renamed += (_, e) =>
        {
            OnEvent(e.OldFullPath, "Deleted");
            OnEvent(e.FullPath, "Created");
        };
        // On a watcher error the context only reports itself through _onFailed. It does not
        // dispose itself.
        _watcher.Error += (_, e) =>
        {
            LogWatcherError(_logger, _agentId, _folder, e.GetException());
            _onFailed(this);
        };
        _watcher.EnableRaisingEvents = true;
    }

    /// <summary>The quiet window a batch waits for, in milliseconds.</summary>
    public int DebounceMs { get; }

    private void OnEvent(string fullPath, string changeType)
    {
        // Events that arrive after Dispose are dropped.
        if (Volatile.Read(ref _disposed) != 0)
            return;

        // Forward slashes give the .filer checks and the ignore globs one separator. For example,
        // C:\w\.filer\AGENTS.md under C:\w becomes ".filer/AGENTS.md".
        var relative = Path.GetRelativePath(_folder, fullPath).Replace('\\', '/');
        // Nothing under .filer becomes a batch item. This also keeps the compile's own write of
        // compiled-rules.json from producing a file event.
        if (relative.StartsWith(DotFilerManager.DotFilerDir + "/", StringComparison.OrdinalIgnoreCase)
            || string.Equals(relative, DotFilerManager.DotFilerDir, StringComparison.OrdinalIgnoreCase))
        {
            if (string.Equals(relative, DotFilerManager.DotFilerDir + "/" + DotFilerManager.AgentsMdFile,
                    StringComparison.OrdinalIgnoreCase))
                _ = RecompileAsync();
            return;
        }

        // Folders are not items; a file inside one raises its own event.
        if (changeType != "Deleted" && System.IO.Directory.Exists(fullPath))
            return;
        // Ignore patterns match the relative, slash-separated path, not the full path.
        if (_ignore is not null && _ignore.Match(relative).HasMatches)
            return;

        // The pending write is looked up outside the lock. A match makes the change a cascade from
        // that write, and no match makes it a User change.
        var origin = OriginOf(_pendingWrites.TryConsume(fullPath, changeType, _agentId));
        lock (_gate)
        {
            // Only one entry per path is kept; a repeat change merges its kind and origin into the
            // earlier one.
            _batch[fullPath] = _batch.TryGetValue(fullPath, out var earlier)
                ? new FileChangeInfo(fullPath, CoalesceChangeType(earlier.ChangeType, changeType),
                    CoalesceOrigin(earlier.OriginOrUnknown, origin))
                : new FileChangeInfo(fullPath, changeType, origin);
        }
        // The window is touched after the lock is released, which restarts the quiet period for
        // the batch.
        _window.Touch();
    }

    /// <summary>
    /// The cascade's parent id falls back from ParentEventId to CallId to the path, and the depth
    /// is one more than that of the write's parent.
    /// </summary>
    private static PipelineEventOrigin OriginOf(PendingWriteEntry? entry) =>
        entry is null
            ? PipelineEventOrigin.User
            : PipelineEventOrigin.Cascade(
                entry.ParentEventId ?? entry.CallId ?? entry.NormalizedPath,
                entry.SessionId ?? string.Empty,
                entry.ParentDepth + 1,
                entry.RootAgentId,
                entry.ChainStartedAtUtc,
                entry.RuleLineage,
                entry.Item);

    private void Flush()
    {
        List<FileChangeInfo> changes;
        lock (_gate)
        {
            // An empty batch is a no-op, so a window that fires with nothing pending dispatches
            // nothing.
            if (_batch.Count == 0)
                return;
            changes = [.. _batch.Values];
            // A new dictionary replaces the batch, so events that arrive during dispatch start the
            // next batch.
            _batch = new Dictionary<string, FileChangeInfo>(StringComparer.OrdinalIgnoreCase);
        }
        // A batch taken after Dispose is discarded rather than dispatched.
        if (Volatile.Read(ref _disposed) == 0)
            _ = DispatchAsync(changes);
    }

    private async Task DispatchAsync(List<FileChangeInfo> changes)
    {
        try
        {
            // Settings are read on each dispatch, so edits to them apply to the next batch without
            // rewatching.
            var settings = await AgentTriggerService.ReadEffectiveSettingsAsync(_settingsLoader, _folder, null, CancellationToken.None);
            if (settings.Rag.Enabled)
            {
                await _vaultSync.HandleFileChangesAsync(_folder,
                    changes.Select(c => new VaultFileChange(c.Path, c.ChangeType)).ToList(),
                    new VaultSyncOptions { AutoMemorize = settings.Rag.AutoMemorize, Exclude = settings.Rag.Exclude });
            }
        }
        catch (Exception ex)
        {
            // The vault copy is kept current on a best-effort basis; the trigger below decides
            // on its own whether the folder's settings let it run.
            LogVaultSyncFailed(_logger, _agentId, ex);
        }

        try
        {
            // The trigger runs whether or not the vault sync above failed.
            await _triggerService.HandleTriggerAsync(
                new TriggerEnvelope.FileEvent(_agentId, DateTimeOffset.UtcNow, changes));
        }
        catch (Exception ex)
        {
            LogDispatchFailed(_logger, _agentId, changes.Count, ex);
            // A failed dispatch is both logged and sent to the crash sink, which may be null, with
            // the "file_change" kind.
            RemoteCrashEmit.EmitAgentExecutionFailed(_crashSink, _agentId, "-", "file_change", ex);
        }
    }

    /// <summary>
    /// Compiles the folder's AGENTS.md once its writes settle, records the outcome, and
    /// brings the schedules its instructions ask for in line with the new rules.
    /// </summary>
    private async Task RecompileAsync()
    {
        // Each AGENTS.md event restarts the slot and cancels any earlier wait or compile. A burst
        // of saves therefore compiles once, DebounceMs after the last one.
        if (_compileSlot.Restart() is not { } token)
            return;
        try
        {
            await Task.Delay(DebounceMs, token);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // The status registry is optional; without one, outcomes are only logged.
        var status = _services.GetService<RuleCompileStatusRegistry>();
        try
        {
            // Resolved here: the compiler needs a text-generation service, which a host with no model lacks.
            if (_services.GetService<RuleCompileService>() is not { } compiler)
                return;
            // A newer edit cancels this token mid-compile. The OperationCanceledException is then
            // swallowed and no status is reported for the stale run.
            var document = await compiler.CompileAsync(_folder, token);
            // A null document, meaning the instructions were removed, still reports Compiled with
            // an empty hash. The schedules are then reconciled against an empty rule list.
            status?.Report(_folder, new RuleCompileStatus(RuleCompileOutcome.Compiled,
                document?.SourceHash ?? string.Empty, DateTimeOffset.UtcNow, null));
            if (_services.GetService<InstructionSchedules>() is { } schedules)
                await schedules.ReconcileAsync(_agentId, document?.Rules ?? [], token);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            LogCompileFailed(_logger, _agentId, _folder, ex);
            // A RuleCompileException, meaning the model's answer was refused, is told apart from
            // any other failure.
            status?.Report(_folder, new RuleCompileStatus(
                ex is RuleCompileException ? RuleCompileOutcome.Refused : RuleCompileOutcome.Failed,
                string.Empty, DateTimeOffset.UtcNow, ex.Message));
        }
    }

    /// <summary>The kind one path's changes inside a batch come to.</summary>
    internal static string CoalesceChangeType(string earlier, string later) => (earlier, later) switch
    {
        ("Created", "Changed") => "Created",
        ("Deleted", "Created") or ("Deleted", "Changed") => "Changed",
        _ => later,
    };

    /// <summary>The origin one path's changes inside a batch keep: an attributed cascade wins.</summary>
    internal static PipelineEventOrigin CoalesceOrigin(PipelineEventOrigin earlier, PipelineEventOrigin later)
    {
        // A cascade origin on either side wins over User; when both are cascades, the later one is
        // kept.
        if (later.Kind == PipelineEventOriginKind.Cascade)
            return later;
        return earlier.Kind == PipelineEventOriginKind.Cascade ? earlier : later;
    }

    public void Dispose()
    {
        // The exchange makes Dispose run once. Raising is switched off before the watcher, the
        // window and the compile slot are disposed.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;
        _watcher.EnableRaisingEvents = false;
        _watcher.Dispose();
        _window.Dispose();
        _compileSlot.Dispose();
    }

    [LoggerMessage(Level = LogLevel.Warning, Message = "Folder watcher for agent {AgentId} failed at {Folder}")]
    private static partial void LogWatcherError(ILogger logger, string agentId, string folder, Exception ex);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Vault sync of a file batch failed for agent {AgentId}")]
    private static partial void LogVaultSyncFailed(ILogger logger, string agentId, Exception ex);

    [LoggerMessage(Level = LogLevel.Error, Message = "File batch of {Count} change(s) could not be dispatched for agent {AgentId}")]
    private static partial void LogDispatchFailed(ILogger logger, string agentId, int count, Exception ex);

    [LoggerMessage(Level = LogLevel.Warning, Message = "AGENTS.md of agent {AgentId} at {Folder} did not compile")]
    private static partial void LogCompileFailed(ILogger logger, string agentId, string folder, Exception ex);
}
