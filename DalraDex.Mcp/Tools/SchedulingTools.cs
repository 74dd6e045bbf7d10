/*
 * Provides MCP tools that create, list and cancel recurring prompt schedules for the agent bound
 * to the current session's folder. Each tool takes the folder from ISessionScopeProvider rather
 * than from its arguments, and looks up that folder's agent in WorkingAgentStore; ScheduleTask
 * creates the agent on first use. A new schedule is validated, pinned to the local time zone when
 * it names none, saved to the store and then registered with the scheduler. Cancelling unregisters
 * a schedule and saves it as disabled. Only schedules that carry a prompt count as tasks when
 * listing or cancelling.
 */
using System.ComponentModel;
using Cronex;
using DalraDex.Mcp.Sessions;
using DalraDex.Mcp.WorkingAgent;
using DalraDex.Wire;
using ModelContextProtocol.Server;

namespace DalraDex.Mcp.Tools;

[McpServerToolType]
public sealed class SchedulingTools
{
    private readonly WorkingAgentStore _store;
    private readonly IScheduleRegistrar _scheduler;
    private readonly ISessionScopeProvider _sessionScope;
    /// <summary>
    /// The clock supplies both the local zone used to pin crons and the current time for the
    /// next-run preview.
    /// </summary>
    private readonly TimeProvider _clock;

    public SchedulingTools(WorkingAgentStore store, IScheduleRegistrar scheduler, ISessionScopeProvider sessionScope, TimeProvider? clock = null)
    {
        _store = store;
        _scheduler = scheduler;
        _sessionScope = sessionScope;
        _clock = clock ?? TimeProvider.System;
    }

    [McpServerTool(Name = "schedule_task")]
    [Description("Schedule a recurring agent task. The task will be executed by a dalradex agent at the specified cron schedule. Use Cronex cron expressions (e.g., '0 9 * * *' for daily 9am, '@every 1h' for hourly, '@daily', '@weekly'). Write clock times exactly as the user said them, in their local time: the schedule runs in this computer's time zone (the result names it and gives the next run). Do not convert to UTC. Runs with this folder's own trust level, the same as every other trigger for this agent.")]
    public async Task<ScheduledTaskResult> ScheduleTask(
        [Description("The prompt/instruction to send to the agent when the task triggers")] string prompt,
        [Description("Cronex cron expression in the user's local time (e.g., '0 9 * * *' for 9am local, '@daily', '@every 30m'); a leading 'TZ=<IANA id>' pins another zone")] string cronExpression,
        [Description("Optional human-readable description of the task")] string? description = null,
        CancellationToken cancellationToken = default)
    {
        // Validation comes first, so an invalid expression creates neither an agent nor a
        // schedule.
        if (!AgentSchedulerService.IsValidCronExpression(cronExpression, out var validationError))
        {
            return new ScheduledTaskResult { Success = false, Error = $"Invalid cron expression: {validationError}" };
        }

        // The session binds the scope: schedule_task takes no path, so a caller
        // cannot name a folder, and an unbound session cannot schedule at all.
        var folderPath = _sessionScope.FolderPath;
        if (string.IsNullOrWhiteSpace(folderPath))
        {
            return new ScheduledTaskResult
            {
                Success = false,
                Error = "schedule_task must be called from within a folder-bound agent session — no active folder binding was found for this session.",
            };
        }

        // The first task in a folder without an agent row creates one, so later list and cancel
        // calls in the same session find it.
        var agent = await _store.GetAgentByPathAsync(folderPath, cancellationToken);
        if (agent is null)
        {
            agent = new WorkingAgentEntry { FolderPath = folderPath };
            await _store.AddAgentAsync(agent, cancellationToken);
        }

        // A floating wall-clock cron is a standing user instruction: resolve it
        // in the local zone it was dictated in instead of minting it as UTC.
        var zone = _clock.LocalTimeZone;
        cronExpression = InLocalZone(cronExpression, zone);

        // The expression is parsed after the rewrite, so a pinned expression reports its TZ zone;
        // displayZone falls back to the local zone when the parse carries none.
        var cronEx = CronexExpression.Parse(cronExpression);
        var displayZone = cronEx.TimeZoneInfo ?? zone;
        // This is null when the expression has no future occurrence, and NextRun in the result is
        // then null.
        var nextRun = cronEx.GetNextOccurrence(_clock.GetUtcNow());

        // The name is the first 12 characters of "task-" plus a 32-digit hex GUID, that is "task-"
        // and 7 hex digits. The stored CronExpression is the rewritten, zone-pinned one.
        var entry = new AgentScheduleEntry
        {
            AgentId = agent.Id,
            Name = $"task-{Guid.NewGuid():N}"[..12],
            Description = description,
            CronExpression = cronExpression,
            Prompt = prompt,
            Enabled = true,
        };

        // The entry is persisted first and only then registered with the running scheduler.
        await _store.AddScheduleAsync(entry, cancellationToken);
        _scheduler.Register(entry);

        // TimeZone prefers the zone named in the expression. NextRun is shown in displayZone as
        // yyyy-MM-dd HH:mm with the abbreviated day name, formatted with the invariant culture.
        return new ScheduledTaskResult
        {
            Success = true,
            TaskId = entry.Id,
            CronExpression = cronExpression,
            Description = description,
            FolderPath = folderPath,
            TimeZone = cronEx.Timezone ?? LocalClock.IanaId(zone),
            NextRun = nextRun is { } next
                ? TimeZoneInfo.ConvertTime(next, displayZone).ToString("yyyy-MM-dd HH:mm (ddd)", System.Globalization.CultureInfo.InvariantCulture)
                : null,
        };
    }

    /// <summary>
    /// Resolves a floating wall-clock cron — no <c>TZ=</c> prefix and nothing
    /// naming a zone — in <paramref name="zone"/> by pinning it with a
    /// <c>TZ=&lt;zone&gt;</c> prefix. Macroed expressions (“@daily”…) and
    /// zone-pinned ones pass through untouched: macros have no cron fields to
    /// re-zone, and the user asked for that zone by name.
    /// </summary>
    internal static string InLocalZone(string cronExpression, TimeZoneInfo zone)
    {
        var parsed = CronexExpression.Parse(cronExpression);
        if (parsed.Timezone is not null || parsed.CronSchedule is null)
        {
            return cronExpression;
        }

        // Example: "0 9 * * *" with a zone whose IANA id is Europe/Berlin becomes
        // "TZ=Europe/Berlin 0 9 * * *". A UTC zone leaves the expression unchanged.
        var id = LocalClock.IanaId(zone);
        return id is "UTC" or "Etc/UTC" ? cronExpression : $"TZ={id} {cronExpression.Trim()}";
    }

    [McpServerTool(Name = "list_scheduled_tasks")]
    [Description("List all scheduled agent tasks with their status, run history, and cron expressions.")]
    public async Task<ScheduledTaskListResult> ListScheduledTasks(
        CancellationToken cancellationToken = default)
    {
        // With no bound folder or no known agent, the listing succeeds with zero tasks rather than
        // failing.
        var folderPath = _sessionScope.FolderPath;
        var agent = string.IsNullOrWhiteSpace(folderPath)
            ? null
            : await _store.GetAgentByPathAsync(folderPath, cancellationToken);

        if (agent is null)
        {
            return new ScheduledTaskListResult
            {
                Success = true,
                Count = 0,
                Tasks = [],
            };
        }

        var schedules = await _store.GetSchedulesByAgentAsync(agent.Id, cancellationToken);
        var tasks = schedules
            // Only rows with a prompt are user-scheduled dispatches; others are
            // never exposed as tasks.
            .Where(static schedule => !string.IsNullOrWhiteSpace(schedule.Prompt))
            .ToList();

        // Disabled rows stay in the list with status Cancelled, so cancelling does not hide a
        // task.
        return new ScheduledTaskListResult
        {
            Success = true,
            Count = tasks.Count,
            Tasks = [.. tasks.Select(t => new ScheduledTaskInfo
            {
                Id = t.Id,
                Prompt = t.Prompt ?? string.Empty,
                CronExpression = t.CronExpression,
                Description = t.Description,
                Status = t.Enabled ? "Active" : "Cancelled",
                RunCount = t.TotalRuns,
                LastRunAt = t.LastRunAt,
                LastRunResult = t.LastRunStatus,
                FolderPath = folderPath,
            })],
        };
    }

    [McpServerTool(Name = "cancel_scheduled_task")]
    [Description("Cancel a scheduled agent task. The task will be unregistered from the scheduler and marked as cancelled.")]
    public async Task<CancelScheduledTaskResult> CancelScheduledTask(
        [Description("The ID of the scheduled task to cancel")] string taskId,
        CancellationToken cancellationToken = default)
    {
        var task = await _store.GetScheduleAsync(taskId, cancellationToken);

        // The agent lookup runs only when the task exists and a folder is bound; otherwise agent
        // stays null and the not-found branch below is taken.
        var folderPath = _sessionScope.FolderPath;
        var agent = task is not null && !string.IsNullOrWhiteSpace(folderPath)
            ? await _store.GetAgentByPathAsync(folderPath, cancellationToken)
            : null;

        // Scope to this folder's AGENT, not just any existing row: an unknown
        // or cross-folder id must come back as not-found, not as a successful
        // cancellation of someone else's trigger.
        if (task is null || agent is null || task.AgentId != agent.Id || string.IsNullOrWhiteSpace(task.Prompt))
        {
            return new CancelScheduledTaskResult
            {
                Success = false,
                TaskId = taskId,
                Message = $"Task '{taskId}' not found.",
            };
        }

        // The task is removed from the live scheduler before its row is saved as disabled. The row
        // is kept, so list_scheduled_tasks still shows it as Cancelled.
        _scheduler.Unregister(taskId);
        task.Enabled = false;
        await _store.UpdateScheduleAsync(task, cancellationToken);

        return new CancelScheduledTaskResult
        {
            Success = true,
            TaskId = taskId,
            Message = "Task cancelled successfully.",
        };
    }
}
