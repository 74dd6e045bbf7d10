using System.Diagnostics;
using System.Globalization;
using Cronex;
using DalraDex.Rag.Options;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
namespace DalraDex.Mcp.WorkingAgent;

/// <summary>
/// Hosted service that manages cron-based schedules for working agents.
/// Each schedule gets a Cronex trigger that invokes AgentTriggerService.RunScheduleAsync
/// with the schedule's prompt and passes the result through the action matrix.
///
/// SCHEDULER TOPOLOGY: this is ONE of two schedulers. This one
/// schedules working-agent crons only. System reindex/stats (scan_now) are owned
/// by a SEPARATE scheduler — DalraDex.Mcp.Scheduling.SchedulingService + SchedulingWorker
/// in Program.cs — which registers schedules from <c>scheduled_tasks</c> +
/// <c>task_schedules</c>, a store this agent scheduler never reads and this store
/// never reads. The two schedulers share nothing but cron-notation helpers; see
/// Program.cs for that block. New system crons go through SchedulingService, never
/// here.
/// </summary>
public sealed partial class AgentSchedulerService : IHostedService, IAsyncDisposable, IScheduleRegistrar
{
    private readonly WorkingAgentStore _store;
    private readonly AgentTriggerService _triggerService;
    private readonly IOptions<FilerRagOptions> _ragOptions;
    private readonly ILogger<AgentSchedulerService> _logger;
    private readonly CronexScheduler _scheduler = new();

    public AgentSchedulerService(
        WorkingAgentStore store,
        AgentTriggerService triggerService,
        IOptions<FilerRagOptions> ragOptions,
        ILogger<AgentSchedulerService> logger)
    {
        _store = store;
        _triggerService = triggerService;
        _ragOptions = ragOptions;
        _logger = logger;
    }

    // A cron that was due while Filer was off used to vanish:
    // Cronex is tick-driven, so no trigger fire ran, nothing failed, nothing
    // written — and successor derivation / on-complete chains hang off
    // `last_run_at`, so that silence cascaded. There is no catch-up in v1 (running
    // everything that was missed in a burst is not the right answer): the miss is
    // RECORDED instead, so the owner can see that it happened. NextRunAt is
    // deliberately left to CronexScheduler's own recompute; an absent feature
    // surface must not take schedule registration down with it.
    internal const string AliveKey = "scheduler_alive_at";

    /// <summary>
    /// StopAsync and DisposeAsync both take this with Interlocked.Exchange, so only one of them
    /// cancels and disposes it.
    /// </summary>
    private CancellationTokenSource? _aliveCts;
    private Task? _aliveLoop;

    /// <summary>
    /// After an unclean exit, the stored mark can be up to this old. The window that counts as
    /// "off" may then begin as much as five minutes before the process actually died.
    /// </summary>
    internal static readonly TimeSpan AliveInterval = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Upper bound on the number of missed fires counted per schedule, past which
    /// the exact number is noise but "far too many" is information.
    /// </summary>
    internal const int MaxMissedCounted = 1000;

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // The store must exist before the migration writes into it and before host state is read
        // below.
        await _store.EnsureCreatedAsync(cancellationToken);

        // The legacy database lives under the RAG data path. A null migration result is treated as
        // nothing to report, so no log line is written.
        var legacyDbPath = Path.Combine(_ragOptions.Value.DataPath, "schedules.db");
        var migration = await DalraDex.Mcp.Scheduling.SchedulesDbMigration.MigrateAsync(
            legacyDbPath, _store, cancellationToken);
        if (migration != null)
        {
            LogLegacySchedulesMigrated(migration.Migrated, migration.Dropped, migration.Orphaned.Count);
            foreach (var orphan in migration.Orphaned)
            {
                LogLegacyScheduleOrphaned(orphan.Id, orphan.CronExpression, orphan.PromptExcerpt);
            }
        }

        // This is read before MarkAliveAsync runs later in this method, so it still holds the
        // previous process's last mark. A missing or unparseable value becomes null, and a null
        // counts no misses.
        var aliveAt = ParseAlive(await _store.GetHostStateAsync(AliveKey, cancellationToken));
        // One instant is shared by every schedule, so all miss counts are cut at the same moment.
        var now = DateTimeOffset.UtcNow;

        var agents = await _store.GetArmableAgentsAsync(cancellationToken);
        var registeredCount = 0;
        foreach (var agent in agents)
        {
            try
            {
                var schedules = await _store.GetSchedulesByAgentAsync(agent.Id, cancellationToken);
                // Only enabled schedules are counted and armed. Disabled ones keep whatever miss
                // values they already had.
                foreach (var schedule in schedules.Where(s => s.Enabled))
                {
                    // Each schedule has its own try block, so a bad cron or a store error skips
                    // only that schedule. The outer try does the same for an agent whose schedules
                    // cannot be loaded.
                    try
                    {
                        await RecordMissedFiresAsync(schedule, aliveAt, now, cancellationToken);
                        RegisterTrigger(schedule);
                        registeredCount++;
                    }
                    catch (Exception ex)
                    {
                        LogTriggerRegistrationFailed(schedule.Id, ex);
                    }
                }
            }
            catch (Exception ex)
            {
                LogAgentScheduleLoadFailed(agent.Id, ex);
            }
        }

        // The handler is attached before Start, so a failure from the first ticks is logged too.
        _scheduler.TriggerFailed += OnTriggerFailed;
        _scheduler.Start();
        // The first mark is written here because the periodic timer's first tick comes only one
        // AliveInterval later.
        await MarkAliveAsync(cancellationToken);

        // Kept marked while running, on a timer independent of scheduled work so a
        // long-running schedule can never go stale. See KeepMarkingAliveAsync.
        _aliveCts = new CancellationTokenSource();
        _aliveLoop = KeepMarkingAliveAsync(_aliveCts.Token);

        LogServiceStarted(registeredCount);
    }

    private async Task RecordMissedFiresAsync(
        AgentScheduleEntry schedule, DateTimeOffset? aliveAt, DateTimeOffset now, CancellationToken ct)
    {
        var (count, firstDue) = CountMissed(schedule, aliveAt, now);
        if (count == schedule.MissedRuns && firstDue == schedule.MissedFirstDueAt)
        {
            // Nothing new to say — and rewriting an unchanged number would stamp
            // MissedAcknowledgedAt fresh and bury whatever the owner already saw.
            return;
        }
        // A count of zero writes a null first-due back, which clears an earlier recorded miss.
        schedule.MissedRuns = count;
        schedule.MissedFirstDueAt = firstDue;
        await _store.UpdateScheduleAsync(schedule, ct);
        if (count > 0)
        {
            LogMissedFires(schedule.Id, schedule.AgentId, count, firstDue!.Value);
        }
    }

    /// <summary>
    /// Example: an hourly cron at :00, LastRunAt 08:00, alive mark 09:10 and now 12:30. The range
    /// starts at 09:10, sees 10:00, 11:00 and 12:00, and returns (3, 10:00).
    /// </summary>
    internal static (int Count, DateTimeOffset? FirstDue) CountMissed(
        AgentScheduleEntry schedule, DateTimeOffset? aliveAt, DateTimeOffset now)
    {
        // No alive mark at all: first launch, OR a machine that never got far
        // enough to write one. Both mean there is no recorded evidence of an
        // outage, and inventing one would be worse than missing one.
        if (aliveAt is null)
        {
            return (0, null);
        }
        // A schedule that has run the scheduler alive has its own, later evidence:
        // a miss BEFORE that was already handled by whatever notification it got,
        // and counting it again would both overstate it and re-surface an
        // acknowledged miss forever, because a miss the scheduler has itself seen
        // never has a timestamp for nothing to compare against.
        var from = Max(schedule.LastRunAt ?? schedule.CreatedAt, aliveAt.Value);
        return MissedFires(schedule.CronExpression, from, now);
    }

    /// <summary>
    /// An unparseable cron returns (0, null) instead of throwing. Only occurrences strictly before
    /// now are counted; one due exactly at now is left to the live trigger.
    /// </summary>
    internal static (int Count, DateTimeOffset? FirstDue) MissedFires(
        string cronExpression, DateTimeOffset from, DateTimeOffset now)
    {
        if (!CronexExpression.TryParse(cronExpression, out var expression, out _, null) || expression is null)
        {
            return (0, null);
        }
        int count = 0;
        DateTimeOffset? firstDue = null;
        foreach (var due in expression.Enumerate(from, MaxMissedCounted))
        {
            if (due >= now)
            {
                break;
            }
            // Because firstDue is set together with the first increment, it is non-null whenever
            // count > 0. LogMissedFires relies on this.
            firstDue ??= due;
            count++;
        }
        return (count, firstDue);
    }

    private static DateTimeOffset Max(DateTimeOffset a, DateTimeOffset b) => a >= b ? a : b;

    /// <summary>
    /// Null, empty or malformed input yields null. RoundtripKind keeps the offset that the "O"
    /// format wrote.
    /// </summary>
    private static DateTimeOffset? ParseAlive(string? value) =>
        DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var at)
            ? at
            : null;

    private Task MarkAliveAsync(CancellationToken ct) =>
        _store.SetHostStateAsync(AliveKey, DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture), ct);

    private async Task KeepMarkingAliveAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(AliveInterval);
        try
        {
            while (await timer.WaitForNextTickAsync(ct))
            {
                try
                {
                    await MarkAliveAsync(ct);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    LogAliveMarkFailed(ex);
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Expected on shutdown. StopAsync cancels this BEFORE taking the final
            // mark, because writing alive-now after a stopped scheduler would tell
            // the next launch there was nothing to report.
        }
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        _scheduler.TriggerFailed -= OnTriggerFailed;
        try
        {
            await _scheduler.StopAsync(cancellationToken);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // StopAsync waits for in-flight trigger handlers before removing these
            // timers. Filer itself depends on shutdown finishing before its final
            // sidecar-grace deadline, so a still-running handler must not turn into
            // a fatal host stop exception. The handler owns its own completion.
            LogStopDeadlineReached();
        }
        catch (Exception ex)
        {
            LogStopFailed(ex);
        }

        // After the scheduler above, never before it: marking alive while
        // schedulers are still firing would let a schedule that was due in that
        // window look like one the dead period missed.
        var aliveCts = Interlocked.Exchange(ref _aliveCts, null);
        if (aliveCts is not null)
        {
            try
            {
                await aliveCts.CancelAsync();
                var loop = Interlocked.Exchange(ref _aliveLoop, null);
                if (loop is not null)
                {
                    // The loop is awaited before the final mark, so a late periodic write cannot
                    // land after it.
                    await loop;
                }
                // If this write throws, the last periodic mark stays. The next launch then
                // measures from up to AliveInterval earlier.
                await MarkAliveAsync(cancellationToken);
            }
            catch (Exception ex)
            {
                LogAliveMarkFailed(ex);
            }
            finally
            {
                aliveCts.Dispose();
            }
        }

        LogServiceStopped();
    }

    /// <summary>
    /// Any exception from Parse counts as invalid, and its message is returned as the error.
    /// </summary>
    public static bool IsValidCronExpression(string cronExpression, out string? error)
    {
        try
        {
            CronexExpression.Parse(cronExpression);
            error = null;
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    public void Register(AgentScheduleEntry schedule)
    {
        RegisterTrigger(schedule);
        LogScheduleRegistered(schedule.Id, schedule.AgentId, schedule.CronExpression);
    }

    public void Unregister(string scheduleId)
    {
        // The "wa-sched:" id format must match RegisterTrigger, NextFireTime and
        // UnregisterAllAsync.
        var triggerId = $"wa-sched:{scheduleId}";
        _scheduler.Unregister(triggerId);
        LogScheduleUnregistered(scheduleId);
    }

    public async Task UnregisterAllAsync(string agentId)
    {
        // This covers every stored schedule, enabled or not. An exception from Unregister is
        // ignored so that one id cannot stop the rest.
        var schedules = await _store.GetSchedulesByAgentAsync(agentId);
        foreach (var schedule in schedules)
        {
            try { _scheduler.Unregister($"wa-sched:{schedule.Id}"); } catch { }
        }
        LogAllSchedulesUnregistered(agentId);
    }

    public async Task RunNowAsync(string scheduleId)
    {
        var schedule = await _store.GetScheduleAsync(scheduleId);
        if (schedule is null)
        {
            LogScheduleNotFound(scheduleId);
            return;
        }

        LogScheduleRunNow(scheduleId, schedule.AgentId);
        // Honor run-now even while paused (paused should not mean inert).
        await HandleScheduleTriggerAsync(schedule, CancellationToken.None, runEvenIfPaused: true);
    }

    /// <summary>
    /// The next fire time of a schedule's cron, straight from the live scheduler, or
    /// null when the schedule is not registered anywhere (paused or deleted).
    ///
    /// HARD RULE: this reads <c>CronexScheduler.GetTrigger(...).NextFireTime</c> and
    /// NOTHING else. Do NOT add a parallel cron evaluator here (the
    /// AgentTriggerService at-odds-with-Cronex divergence that was
    /// flagged). The one second of disagreement between this value and the real
    /// fire is the accepted seam; reporting an estimate instead creates a real gap,
    /// which is exactly the trap this exists to remove.
    /// </summary>
    public DateTimeOffset? NextFireTime(string scheduleId) =>
        _scheduler.GetTrigger($"wa-sched:{scheduleId}")?.NextFireTime;

    /// <summary>
    /// Fills in <see cref="AgentScheduleEntry.NextRunAt"/> from the live scheduler.
    /// The database column is deliberately never used for this: it was only ever
    /// read back into the same row it was written from, so nothing actually
    /// advanced it and the card presented its own frozen guess as the schedule.
    /// </summary>
    public AgentScheduleEntry WithNextRun(AgentScheduleEntry schedule)
    {
        // A disabled schedule reports null even if a trigger is still registered under its id.
        schedule.NextRunAt = schedule.Enabled ? NextFireTime(schedule.Id) : null;
        return schedule;
    }

    private void RegisterTrigger(AgentScheduleEntry schedule)
    {
        var triggerId = $"wa-sched:{schedule.Id}";
        _scheduler.Register(
            triggerId,
            schedule.CronExpression,
            (ctx, ct) => HandleScheduleTriggerAsync(schedule, ct),
            startFrom: null);
    }

    private async Task HandleScheduleTriggerAsync(
        AgentScheduleEntry schedule, CancellationToken ct, bool runEvenIfPaused = false)
    {
        // Re-read the schedule in case it was disabled/deleted since registration.
        var current = await _store.GetScheduleAsync(schedule.Id, ct);
        // Run-now bypasses Enabled but not deletion.
        if (current is null || (!current.Enabled && !runEvenIfPaused))
        {
            return;
        }

        LogScheduleTriggered(schedule.Id, schedule.AgentId, schedule.Name);

        var sw = Stopwatch.StartNew();
        string status;
        // Any exception is recorded as status "error" rather than propagated, so the metadata
        // update below always runs.
        try
        {
            var trigger = new TriggerEnvelope.Schedule(
                AgentId: schedule.AgentId,
                TriggeredAt: DateTimeOffset.UtcNow,
                ScheduleName: schedule.Name,
                CronExpression: schedule.CronExpression,
                Prompt: current.Prompt);
            status = await _triggerService.RunScheduleAsync(trigger);
        }
        catch (Exception ex)
        {
            status = "error";
            LogScheduleExecutionFailed(schedule.Id, ex);
        }
        sw.Stop();

        // Update schedule metadata after execution.
        var updatedSchedule = await _store.GetScheduleAsync(schedule.Id, ct);
        if (updatedSchedule is not null)
        {
            updatedSchedule.LastRunAt = DateTimeOffset.UtcNow;
            updatedSchedule.LastRunStatus = status;
            // The value fits an int for runs shorter than about 24.8 days, which is int.MaxValue
            // milliseconds.
            updatedSchedule.LastRunDurationMs = (int)sw.ElapsedMilliseconds;
            // Statuses that IsRun rejects still update the LastRun fields but do not raise
            // TotalRuns.
            if (ScheduleRunStatus.IsRun(status))
            {
                updatedSchedule.TotalRuns++;
            }
            await _store.UpdateScheduleAsync(updatedSchedule, ct);
        }
    }

    private void OnTriggerFailed(TriggerContext ctx, Exception ex)
    {
        LogTriggerFailed(ctx.TriggerId, ex);
    }

    public async ValueTask DisposeAsync()
    {
        // Disposal cancels the alive loop without awaiting it and writes no final mark. Only
        // StopAsync records the shutdown time.
        var aliveCts = Interlocked.Exchange(ref _aliveCts, null);
        if (aliveCts is not null)
        {
            await aliveCts.CancelAsync();
            aliveCts.Dispose();
        }
        await _scheduler.DisposeAsync();
    }

    [LoggerMessage(Level = LogLevel.Information, Message = "AgentSchedulerService started with {Count} registered working-agent schedules (system reindex/stats run on a separate Cronex scheduler — see Program.cs scheduler-topology note)")]
    private partial void LogServiceStarted(int count);

    [LoggerMessage(Level = LogLevel.Information, Message = "AgentSchedulerService stopped")]
    private partial void LogServiceStopped();

    [LoggerMessage(Level = LogLevel.Information, Message = "Schedule registered (id={ScheduleId}, agent={AgentId}, cron={CronExpression})")]
    private partial void LogScheduleRegistered(string scheduleId, string agentId, string cronExpression);

    [LoggerMessage(Level = LogLevel.Information, Message = "Schedule unregistered (id={ScheduleId})")]
    private partial void LogScheduleUnregistered(string scheduleId);

    [LoggerMessage(Level = LogLevel.Information, Message = "All schedules unregistered for agent {AgentId}")]
    private partial void LogAllSchedulesUnregistered(string agentId);

    [LoggerMessage(Level = LogLevel.Information, Message = "Schedule triggered (id={ScheduleId}, agent={AgentId}, name={ScheduleName})")]
    private partial void LogScheduleTriggered(string scheduleId, string agentId, string scheduleName);

    [LoggerMessage(Level = LogLevel.Information, Message = "Schedule run-now initiated (id={ScheduleId}, agent={AgentId})")]
    private partial void LogScheduleRunNow(string scheduleId, string agentId);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Schedule not found: {ScheduleId}")]
    private partial void LogScheduleNotFound(string scheduleId);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Trigger registration failed for schedule {ScheduleId}")]
    private partial void LogTriggerRegistrationFailed(string scheduleId, Exception ex);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Failed to load schedules for agent {AgentId}")]
    private partial void LogAgentScheduleLoadFailed(string agentId, Exception ex);

    [LoggerMessage(Level = LogLevel.Error, Message = "Schedule execution failed (id={ScheduleId})")]
    private partial void LogScheduleExecutionFailed(string scheduleId, Exception ex);

    [LoggerMessage(Level = LogLevel.Error, Message = "Cronex trigger failed: {TriggerId}")]
    private partial void LogTriggerFailed(string triggerId, Exception ex);

    [LoggerMessage(Level = LogLevel.Warning, Message = "AgentSchedulerService graceful stop failed (non-fatal — host continues shutdown)")]
    private partial void LogStopFailed(Exception ex);

    [LoggerMessage(Level = LogLevel.Warning, Message = "AgentSchedulerService stop reached the host's shutdown deadline with schedule handlers still running (non-fatal — they finish on their own)")]
    private partial void LogStopDeadlineReached();

    [LoggerMessage(Level = LogLevel.Information, Message = "Legacy schedules.db migrated (HD-43/BD-20260819-04): {Migrated} migrated, {Dropped} dropped (cancelled/inactive), {OrphanedCount} orphaned (no folder binding, listed below)")]
    private partial void LogLegacySchedulesMigrated(int migrated, int dropped, int orphanedCount);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Legacy scheduled task orphaned by schedules.db migration — no folder binding, not auto-migrated (id={TaskId}, cron={CronExpression}, prompt=\"{PromptExcerpt}\"). Re-create it via schedule_task from the intended folder's agent session.")]
    private partial void LogLegacyScheduleOrphaned(string taskId, string cronExpression, string promptExcerpt);

    [LoggerMessage(Level = LogLevel.Information, Message = "SCHEDULE-MISFIRE-1: schedule {ScheduleId} (agent {AgentId}) was due {Count} time(s) while Filer was off, from {FirstDue:o}; nothing was run for them")]
    private partial void LogMissedFires(string scheduleId, string agentId, int count, DateTimeOffset firstDue);

    [LoggerMessage(Level = LogLevel.Warning, Message = "SCHEDULE-MISFIRE-1: could not write the scheduler's still-running mark")]
    private partial void LogAliveMarkFailed(Exception ex);
}
