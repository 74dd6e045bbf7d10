using DalraDex.Mcp.Tools;
using DalraDex.Mcp.WorkingAgent.CompiledRules;
using Microsoft.Extensions.Logging;

namespace DalraDex.Mcp.WorkingAgent;

/// <summary>
/// Binds <c>cron</c> trigger expressions to the schedules instructions demand, so a timed
/// instruction runs at its own time without the operator first writing a matching schedule.
/// </summary>
/// <remarks>
/// <para>
/// Each instruction's cron expression becomes an ordinary schedule for its agent, owned by the
/// instruction rather than the operator. The owned schedules are re-derived from the current
/// instructions on every reconcile: one is added for a time no schedule covers yet, and one is
/// removed once its instruction no longer asks for that time.
/// </para>
/// </remarks>
public sealed partial class InstructionSchedules
{
    /// <summary>The origin marker. Public so the scheduler service and tests share one value.</summary>
    public const string Origin = "instructions";

    /// <summary>Prefixed so a list shows that the instruction, not the operator, owns the row.</summary>
    private const string NamePrefix = "instructions: ";

    private readonly WorkingAgentStore _store;
    private readonly IScheduleRegistrar _scheduler;
    private readonly ILogger<InstructionSchedules> _logger;
    private readonly TimeProvider? _clock;

    public InstructionSchedules(
        WorkingAgentStore store,
        IScheduleRegistrar scheduler,
        ILogger<InstructionSchedules> logger,
        TimeProvider? clock = null)
    {
        _store = store;
        _scheduler = scheduler;
        _logger = logger;
        _clock = clock;
    }

    /// <summary>
    /// Brings the agent's instruction-owned schedules into agreement with the trigger expressions
    /// its current instructions state: one enabled schedule per distinct valid expression, and
    /// nothing else.
    /// </summary>
    public async Task ReconcileAsync(
        string agentId,
        IReadOnlyList<CompiledRule> rules,
        CancellationToken ct = default)
    {
        // The zone is read once per reconcile. An injected clock lets tests fix the zone, and the
        // system clock is used when none is given.
        var zone = (_clock ?? TimeProvider.System).LocalTimeZone;

        // A value that does not parse is left out rather than registered.
        var wanted = rules
            .Where(r => r.Trigger.Type == CompiledTriggerType.Cron && !string.IsNullOrWhiteSpace(r.Trigger.Expression))
            .Select(r => r.Trigger.Expression.Trim())
            .Where(e => AgentSchedulerService.IsValidCronExpression(e, out _))
            .Distinct(StringComparer.Ordinal)
            .ToList();

        // The expressions are trimmed before Distinct, so " 0 9 * * *" and "0 9 * * *" collapse to
        // one.
        var current = await _store.GetSchedulesByAgentAsync(agentId, ct);

        // What to keep: an instruction schedule stays only while its instruction still asks for
        // that time. A manual schedule always stays.
        var kept = new List<AgentScheduleEntry>();
        // With no cron rules, every owned schedule is removed and manual ones are left alone.
        foreach (var schedule in current)
        {
            var owned = string.Equals(schedule.Origin, Origin, StringComparison.Ordinal);
            if (owned && !wanted.Any(e => TriggerRuleMatcher.SameSchedule(e, schedule.CronExpression)))
            {
                // If the delete throws, the row remains owned and unwanted, so the next reconcile
                // repeats both steps.
                _scheduler.Unregister(schedule.Id);
                await _store.DeleteScheduleAsync(schedule.Id, ct);
                LogRemoved(_logger, agentId, schedule.CronExpression);
                continue;
            }

            kept.Add(schedule);
        }

        // What to add: one per instruction time with no schedule at all. An existing schedule
        // (owned or manual) already covers that time, so the operator's is never doubled.
        foreach (var expression in wanted)
        {
            if (kept.Any(s => TriggerRuleMatcher.SameSchedule(expression, s.CronExpression)))
            {
                continue;
            }

            // Pinned at the local time zone, so it fires at the wall-clock time it reads.
            var pinned = SchedulingTools.InLocalZone(expression, zone);
            // The name and the expression both use the pinned form, so the listed name matches
            // what is stored.
            var schedule = new AgentScheduleEntry
            {
                AgentId = agentId,
                Name = NamePrefix + pinned,
                CronExpression = pinned,
                Enabled = true,
                Origin = Origin,
            };

            // The row is stored before it is registered, so a failed add leaves nothing registered
            // for a row that does not exist.
            await _store.AddScheduleAsync(schedule, ct);
            _scheduler.Register(schedule);
            // This lets a later wanted expression that is the same schedule match this row rather
            // than add a second one.
            kept.Add(schedule);
            LogAdded(_logger, agentId, pinned);
        }
    }

    [LoggerMessage(Level = LogLevel.Information,
        Message = "Schedule {Cron} added for agent {AgentId}: its instructions ask for that time")]
    private static partial void LogAdded(ILogger logger, string agentId, string cron);

    [LoggerMessage(Level = LogLevel.Information,
        Message = "Schedule {Cron} removed for agent {AgentId}: its instructions no longer ask for that time")]
    private static partial void LogRemoved(ILogger logger, string agentId, string cron);
}
