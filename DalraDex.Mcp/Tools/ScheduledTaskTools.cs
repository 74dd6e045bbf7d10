/*
 * Result shapes for scheduled prompts. Creating a task returns its id, cron expression, folder,
 * time zone and next run. Listing returns a count and per-task details such as status, run count
 * and last run. Cancelling returns the task id and a message. Every type is filled once through
 * init-only properties.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using DalraDex.Mcp.Scheduling;

namespace DalraDex.Mcp.Tools;

/// <summary>
/// MCP tool result for schedule_prompt.
/// </summary>
public sealed class ScheduledTaskResult
{
    public bool Success { get; init; }
    public string? TaskId { get; init; }
    public string? CronExpression { get; init; }
    public string? Description { get; init; }
    public string? FolderPath { get; init; }
    public string? TimeZone { get; init; }
    /// <summary>
    /// A string rather than a DateTimeOffset, unlike LastRunAt, so its format depends on whoever
    /// fills it.
    /// </summary>
    public string? NextRun { get; init; }
    public string? Error { get; init; }
}

/// <summary>
/// MCP tool result for list_scheduled_prompts.
/// </summary>
public sealed class ScheduledTaskListResult
{
    public bool Success { get; init; }
    /// <summary>
    /// Set separately from Tasks, so nothing in this type keeps the two equal.
    /// </summary>
    public int Count { get; init; }
    public List<ScheduledTaskInfo> Tasks { get; init; } = [];
}

/// <summary>
/// Info about a single scheduled task.
/// </summary>
public sealed class ScheduledTaskInfo
{
    /// <summary>
    /// Non-null strings default to empty, so an unset value serializes as "" rather than null.
    /// </summary>
    public string Id { get; init; } = string.Empty;
    public string Prompt { get; init; } = string.Empty;
    public string CronExpression { get; init; } = string.Empty;
    public string? Description { get; init; }
    public string Status { get; init; } = string.Empty;
    public int RunCount { get; init; }
    public DateTimeOffset? LastRunAt { get; init; }
    public string? LastRunResult { get; init; }
    public string FolderPath { get; init; } = string.Empty;
}

/// <summary>
/// MCP tool result for cancel_scheduled_prompt.
/// </summary>
public sealed class CancelScheduledTaskResult
{
    public bool Success { get; init; }
    public string? TaskId { get; init; }
    public string? Message { get; init; }
}
