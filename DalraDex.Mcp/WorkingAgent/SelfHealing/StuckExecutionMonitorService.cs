/*
 * At start the store is prepared, and every run still marked Running is failed with
 * HostStoppedMessage. After that a PeriodicTimer drives one sweep per interval. Each sweep groups
 * running executions by agent and reads that agent's folder settings. It kills the runs past the
 * kill threshold first, then reports the runs past the stuck threshold that are still Running, and
 * finally passes agents in Error to ErrorAgentRecovery. A failure in the start step or in any
 * sweep is logged, and the loop carries on until the stopping token is cancelled.
 */
using DalraDex.Mcp.WorkingAgent.AgentTree;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace DalraDex.Mcp.WorkingAgent.SelfHealing;

/// <summary>
/// The self-healing watchdog. At start it closes the runs a previous host process left
/// Running; then, once a minute, it reports runs that have gone past their folder's stuck
/// threshold, ends those past the kill threshold (their session is terminated and the run
/// fails), and lets agents in Error recover once their cooldown has passed.
/// </summary>
public sealed partial class StuckExecutionMonitorService(
    WorkingAgentStore store,
    IAgentEventPublisher publisher,
    ISessionTerminator terminator,
    WorkingAgentSettingsLoader settingsLoader,
    ILogger<StuckExecutionMonitorService> logger,
    TimeProvider? clock = null) : BackgroundService
{
    /// <summary>
    /// The timer uses _clock, so a fake TimeProvider can drive the sweeps.
    /// </summary>
    internal static readonly TimeSpan SweepInterval = TimeSpan.FromMinutes(1);

    internal const string HostStoppedMessage = "The app closed while this run was in progress, so it did not finish.";

    private readonly TimeProvider _clock = clock ?? TimeProvider.System;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await store.EnsureCreatedAsync(stoppingToken);
            // This runs before the first tick, so runs left over from an earlier process are
            // closed here instead of later being taken for stuck.
            var closed = await store.MarkRunningExecutionsFailedAsync(HostStoppedMessage, _clock.GetUtcNow(), stoppingToken);
            if (closed > 0)
                LogClosedAtStart(logger, closed);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A failed start step is logged and the sweep loop still starts.
            LogSweepFailed(logger, ex);
        }

        using var timer = new PeriodicTimer(SweepInterval, _clock);
        try
        {
            // Cancelling stoppingToken makes WaitForNextTickAsync throw, and the outer catch ends
            // the loop quietly.
            while (await timer.WaitForNextTickAsync(stoppingToken))
            {
                try
                {
                    await SweepAsync(stoppingToken);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // A failed sweep is logged and the next tick tries again.
                    LogSweepFailed(logger, ex);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>One pass over the running executions and the agents in Error.</summary>
    internal async Task SweepAsync(CancellationToken ct)
    {
        var now = _clock.GetUtcNow();
        var running = await store.GetRunningExecutionsAsync(ct);
        // Grouping by agent means each agent and its settings are read once per sweep, however
        // many runs it has.
        foreach (var group in running.GroupBy(e => e.AgentId, StringComparer.Ordinal))
        {
            var agent = await store.GetAgentAsync(group.Key, ct);
            if (agent is null)
                continue;
            var healing = await SettingsOfAsync(agent, ct);
            // Unreadable settings (null) or disabled healing leave that agent's runs untouched.
            if (healing is not { Enabled: true })
                continue;

            var runs = group.ToList();
            // The kill pass runs first and sets Status to Failed on the same objects, so the stuck
            // pass below skips them. For example, with thresholds of 15 and 60 minutes, a
            // 70-minute run is killed only, while a 20-minute run is only reported.
            foreach (var execution in StuckExecutionDetector.FindStuck(runs, TimeSpan.FromMinutes(healing.StuckKillThresholdMinutes), now))
            {
                // The session is terminated only when the run has one.
                if (execution.SessionId is { } sessionId)
                    await terminator.TerminateAsync(sessionId);
                execution.Status = AgentExecutionStatus.Failed;
                execution.CompletedAt = now;
                execution.FailureMessage = $"Stopped: the run made no end after {healing.StuckKillThresholdMinutes} minutes. Try again with a smaller task.";
                // An existing ActionsTaken is kept; only an empty one takes the failure message.
                execution.ActionsTaken ??= execution.FailureMessage;
                await store.UpdateExecutionAsync(execution, ct);
                publisher.Publish(new AgentExecutionEvent
                {
                    AgentId = agent.Id,
                    ExecutionId = execution.Id,
                    Type = "failed",
                    TriggerType = execution.TriggerType,
                    Reason = "stuck_killed",
                    Message = execution.FailureMessage,
                    FailureMessage = execution.FailureMessage,
                });
                LogKilled(logger, agent.Id, execution.Id, healing.StuckKillThresholdMinutes);
            }

            // Nothing marks a run as reported, so a run past this threshold gets a "stuck" event
            // on every sweep until it ends or is killed.
            foreach (var execution in StuckExecutionDetector.FindStuck(runs, TimeSpan.FromMinutes(healing.StuckThresholdMinutes), now)
                         .Where(e => e.Status == AgentExecutionStatus.Running))
            {
                publisher.Publish(new AgentExecutionEvent
                {
                    AgentId = agent.Id,
                    ExecutionId = execution.Id,
                    Type = "stuck",
                    TriggerType = execution.TriggerType,
                    Message = $"This run has been going for more than {healing.StuckThresholdMinutes} minutes.",
                });
                LogStuck(logger, agent.Id, execution.Id, healing.StuckThresholdMinutes);
            }
        }

        // Every agent is checked here, not only those with running executions.
        foreach (var agent in await store.GetAllAgentsAsync(ct))
        {
            if (agent.Status != WorkingAgentStatus.Error)
                continue;
            // Unlike the kill pass, this does not require Enabled; any readable settings are
            // passed to recovery.
            if (await SettingsOfAsync(agent, ct) is { } healing)
                await ErrorAgentRecovery.TryRecoverAsync(agent, healing, store, publisher, now, logger, ct);
        }
    }

    /// <summary>The folder's self-healing settings; none (no healing) when its settings file cannot be used.</summary>
    private async Task<SelfHealingSettings?> SettingsOfAsync(WorkingAgentEntry agent, CancellationToken ct)
    {
        try
        {
            var settings = await AgentTriggerService.ReadEffectiveSettingsAsync(settingsLoader, agent.FolderPath, null, ct);
            // A missing SelfHealing section gives the default settings.
            return settings.SelfHealing ?? new SelfHealingSettings();
        }
        catch (AgentSettingsUnreadableException)
        {
            // Only this exception means "no healing"; any other failure propagates and ends the
            // current sweep.
            return null;
        }
    }

    [LoggerMessage(Level = LogLevel.Information, Message = "SH-1: {Count} run(s) left Running by the previous host process marked Failed")]
    private static partial void LogClosedAtStart(ILogger logger, int count);

    [LoggerMessage(Level = LogLevel.Warning, Message = "SH-1: agent {AgentId} run {ExecutionId} has been running past {Minutes} minutes")]
    private static partial void LogStuck(ILogger logger, string agentId, string executionId, int minutes);

    [LoggerMessage(Level = LogLevel.Warning, Message = "SH-2: agent {AgentId} run {ExecutionId} ended after {Minutes} minutes without finishing")]
    private static partial void LogKilled(ILogger logger, string agentId, string executionId, int minutes);

    [LoggerMessage(Level = LogLevel.Warning, Message = "SH: the stuck-execution sweep failed")]
    private static partial void LogSweepFailed(ILogger logger, Exception ex);
}
