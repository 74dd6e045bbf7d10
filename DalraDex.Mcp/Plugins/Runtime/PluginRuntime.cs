using System.Text.Json.Nodes;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using DalraDex.Mcp.Sessions;

namespace DalraDex.Mcp.Plugins.Runtime;

/// <summary>The state of the plugin runtime.</summary>
public sealed record PluginRuntimeSnapshot(
    string State,
    string Command,
    int? Pid,
    int Restarts,
    bool Ready,
    IReadOnlyList<string> Plugins,
    string? Error,
    int ToolListRoundTrips,
    int UnexpectedExits = 0);

/// <summary>Start-up upkeep for the plugin manager.</summary>
/// <remarks>
/// Once the runtime is ready, the start-up job runs. After a short delay an update check
/// runs, and again on a fixed interval. A failed check is logged and left for the next
/// interval; nothing here can make the host stop.
/// </remarks>
public sealed partial class PluginManagerUpkeep : BackgroundService
{
    /// <summary>
    /// Init-only and internal: only code in this assembly can change the delays, and only when the
    /// object is created.
    /// </summary>
    internal TimeSpan FirstCheckDelay { get; init; } = TimeSpan.FromSeconds(10);
    internal TimeSpan CheckInterval { get; init; } = TimeSpan.FromMinutes(30);

    private readonly PluginRuntimeSupervisor _runtime;
    private readonly PluginManagerJobs _jobs;
    private readonly ILogger<PluginManagerUpkeep> _logger;

    public PluginManagerUpkeep(
        PluginRuntimeSupervisor runtime,
        PluginManagerJobs jobs,
        ILogger<PluginManagerUpkeep> logger)
    {
        _runtime = runtime;
        _jobs = jobs;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Unconfigured, the supervisor never binds a process, so its ready task never completes.
        // Waiting on it would block until shutdown.
        if (!_runtime.IsConfigured)
        {
            return;
        }
        try
        {
            // False when the boot timed out or runtime/ready carried an error. The start-up job is
            // then skipped, but the update checks below still run.
            if (await _runtime.WaitReadyAsync(stoppingToken))
            {
                await _jobs.RunAsync("manager/startup", null, stoppingToken);
            }
            else
            {
                LogNotReady(_logger);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            return;
        }
        catch (Exception ex)
        {
            LogStartupFailed(_logger, ex.Message);
        }

        try
        {
            // Defaults: the first check runs 10 s after start-up ends, then one every 30 minutes.
            // The timer is created before the first check, so a check's own duration does not push
            // the schedule back.
            await Task.Delay(FirstCheckDelay, stoppingToken);
            using var timer = new PeriodicTimer(CheckInterval);
            while (true)
            {
                // The filter catches every failure except a stop cancellation, so one failed check
                // never ends the loop. A stop cancellation goes to the outer catch.
                try
                {
                    await _jobs.RunAsync("manager/updates/check", null, stoppingToken);
                }
                catch (Exception ex) when (ex is not OperationCanceledException || !stoppingToken.IsCancellationRequested)
                {
                    LogCheckFailed(_logger, ex.Message);
                }
                // False only once the timer is disposed. A stop cancellation throws instead and
                // ends in the outer catch.
                if (!await timer.WaitForNextTickAsync(stoppingToken))
                {
                    return;
                }
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }

    [LoggerMessage(Level = LogLevel.Warning, Message = "[plugin-manager] the plugin runtime did not load; the start-up upkeep waits for the next host start")]
    private static partial void LogNotReady(ILogger logger);
    [LoggerMessage(Level = LogLevel.Warning, Message = "[plugin-manager] start-up upkeep failed: {Reason}")]
    private static partial void LogStartupFailed(ILogger logger, string reason);
    [LoggerMessage(Level = LogLevel.Warning, Message = "[plugin-manager] update check failed: {Reason}")]
    private static partial void LogCheckFailed(ILogger logger, string reason);
}

/// <summary>Options for the plugin runtime.</summary>
public sealed class PluginRuntimeOptions
{
    /// <summary>Command line that starts the runtime.</summary>
    public string? Command { get; set; }
    /// <summary>How long to wait for the runtime to become ready.</summary>
    public TimeSpan ReadyTimeout { get; set; } = TimeSpan.FromSeconds(60);
    /// <summary>Whether the development command is allowed.</summary>
    public bool DevMode { get; set; }
}

/// <summary>
/// Long-running work that the plugin manager starts and waits for.
/// </summary>
/// <remarks>
/// Operations run one at a time behind a gate.
/// </remarks>
public sealed partial class PluginManagerJobs : IDisposable
{
    /// <summary>
    /// Defaults: failures are resent every 500 ms for up to 30 s, about 60 tries plus each try's
    /// own time. The last error is then rethrown.
    /// </summary>
    internal TimeSpan ResendBudget { get; init; } = TimeSpan.FromSeconds(30);
    internal TimeSpan ResendPause { get; init; } = TimeSpan.FromMilliseconds(500);

    private readonly PluginRuntimeSupervisor _runtime;
    private readonly ILogger<PluginManagerJobs> _logger;
    private readonly AgentProcessManager? _sessions;
    /// <summary>
    /// One permit: manager operations and reloads run strictly one at a time.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public PluginManagerJobs(
        PluginRuntimeSupervisor runtime,
        ILogger<PluginManagerJobs> logger,
        AgentProcessManager? sessions = null)
    {
        _runtime = runtime;
        _logger = logger;
        _sessions = sessions;
    }

    public void Dispose()
    {
        _gate.Dispose();
    }

    /// <summary>
    /// Sends a method to the runtime and reconnects afterwards when the runtime reports a
    /// change.
    /// </summary>
    /// <remarks>
    /// A request lost to a runtime that ended is sent again to the restarted runtime until
    /// the resend budget runs out.
    /// </remarks>
    public async Task<JsonNode?> RunAsync(string method, JsonObject? parameters, CancellationToken ct)
    {
        // The gate is held across the send and any reload it triggers, so the next operation only
        // reaches the runtime after that reload finished.
        await _gate.WaitAsync(ct);
        try
        {
            var result = await SendAsync(method, parameters, ct);
            // Only a JSON boolean true under "changed" reloads. A string "true", a missing field
            // or a null result does not.
            if (result?["changed"] is JsonValue value && value.TryGetValue<bool>(out var changed) && changed)
            {
                await ReloadCoreAsync(ct);
            }
            return result;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Reconnects to the runtime, waiting behind any operation that is running.</summary>
    public async Task ReloadAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            await ReloadCoreAsync(ct);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Reconnects to the runtime. The caller holds the gate.</summary>
    /// <remarks>
    /// Afterwards the agent sessions are told that the plugins changed.
    /// </remarks>
    private async Task ReloadCoreAsync(CancellationToken ct)
    {
        // Runs with the gate already held. SemaphoreSlim is not reentrant, so taking the gate
        // again from here would deadlock.
        await _runtime.ReloadAsync(ct);
        _sessions?.MarkPluginsChanged();
    }

    private async Task<JsonNode?> SendAsync(string method, JsonObject? parameters, CancellationToken ct)
    {
        // The deadline is checked only after a failure, so a try that started in time always runs
        // to its end.
        var deadline = DateTimeOffset.UtcNow + ResendBudget;
        var attempt = 0;
        while (true)
        {
            attempt++;
            // && binds tighter than ||. An IOException is always resent; an
            // InvalidOperationException is resent only while a command is configured. Cancellation
            // and ArgumentException are never resent.
            try
            {
                // Each try sends its own copy, so the caller's object is never handed to the
                // runtime client.
                return await _runtime.ManagerRequestAsync(method, parameters?.DeepClone() as JsonObject, ct);
            }
            catch (Exception ex) when (ex is IOException || ex is InvalidOperationException && _runtime.IsConfigured)
            {
                if (DateTimeOffset.UtcNow >= deadline)
                {
                    throw;
                }
                // Only the first failure is logged, so a full 30 s of resends writes one warning.
                if (attempt == 1)
                {
                    LogResend(_logger, method, ex.Message);
                }
                // The pause observes ct, so a cancellation ends the resend loop with
                // OperationCanceledException.
                await Task.Delay(ResendPause, ct);
            }
        }
    }

    [LoggerMessage(Level = LogLevel.Warning, Message = "[plugin-manager] the runtime ended during {Method} ({Reason}) — sending it again to the next one")]
    private static partial void LogResend(ILogger logger, string method, string reason);
}

/// <summary>A notification that a plugin sent outside a request.</summary>
public sealed record PluginRuntimeNotification(string Method, JsonNode? Params)
{
    /// <summary>
    /// Stamped when the record is created, which for runtime notifications is when the host
    /// received them.
    /// </summary>
    public DateTimeOffset At { get; init; } = DateTimeOffset.UtcNow;
}
