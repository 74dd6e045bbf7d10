using System.Globalization;
using Microsoft.Extensions.Logging;

namespace DalraDex.Mcp.WorkingAgent.SelfHealing;

/// <summary>
/// Decides whether an agent stuck in <see cref="WorkingAgentStatus.Error"/> should be
/// auto-recovered: when self-healing is enabled and
/// <see cref="SelfHealingSettings.ErrorRecoveryCooldownMinutes"/> have elapsed since its last
/// trigger (or it has never been triggered), it is flipped back to
/// <see cref="WorkingAgentStatus.Active"/> and publishes a <c>recovered</c> execution event.
/// </summary>
public static partial class ErrorAgentRecovery
{
    /// <summary>True when the agent is in Error, self-healing is enabled, and the recovery cooldown has elapsed.</summary>
    public static bool ShouldRecover(WorkingAgentEntry agent, SelfHealingSettings settings, DateTimeOffset now)
    {
        if (agent.Status != WorkingAgentStatus.Error)
        {
            return false;
        }
        if (!settings.Enabled)
        {
            return false;
        }
        // A never-triggered agent has no time to count the cooldown from, so it recovers at once.
        if (!agent.LastTriggeredAt.HasValue)
        {
            return true;
        }
        var cooldown = TimeSpan.FromMinutes(settings.ErrorRecoveryCooldownMinutes);
        // The cooldown is inclusive. With a 30-minute cooldown and a last trigger at 10:00, the
        // agent is due at exactly 10:30. A LastTriggeredAt later than now gives a negative span,
        // so the agent stays in Error.
        return now - agent.LastTriggeredAt.Value >= cooldown;
    }

    /// <summary>
    /// Applies recovery when due: status→Active (persisted via <paramref name="store"/>) and
    /// emits a <c>recovered</c> event on <paramref name="publisher"/>. Returns whether the agent
    /// was actually recovered.
    /// </summary>
    public static async Task<bool> TryRecoverAsync(
        WorkingAgentEntry agent,
        SelfHealingSettings settings,
        WorkingAgentStore store,
        IAgentEventPublisher publisher,
        DateTimeOffset now,
        ILogger? logger = null,
        CancellationToken ct = default)
    {
        if (!ShouldRecover(agent, settings, now))
        {
            return false;
        }
        // Persist before publishing, so a listener reacting to "recovered" finds Active in the
        // store. If the update throws, no event goes out, though the in-memory entry already reads
        // Active.
        agent.Status = WorkingAgentStatus.Active;
        await store.UpdateAgentAsync(agent, ct).ConfigureAwait(false);
        // The execution id is the recovery time in Unix milliseconds as hex: 1000 ms gives
        // "recovery-3e8". Two recoveries in the same millisecond share an id.
        publisher.Publish(new AgentExecutionEvent
        {
            AgentId = agent.Id,
            ExecutionId = string.Create(CultureInfo.InvariantCulture, $"recovery-{now.ToUnixTimeMilliseconds():x}"),
            Type = "recovered",
            Message = string.Create(
                CultureInfo.InvariantCulture,
                $"Agent auto-recovered from Error after {settings.ErrorRecoveryCooldownMinutes}-minute cooldown."),
        });
        if (logger is not null)
        {
            LogRecovered(logger, agent.Id, settings.ErrorRecoveryCooldownMinutes);
        }
        return true;
    }

    [LoggerMessage(Level = LogLevel.Warning, Message = "SH-3: agent {AgentId} auto-recovered from Error (cooldown {CooldownMinutes}m elapsed) — trigger proceeds")]
    private static partial void LogRecovered(ILogger logger, string agentId, int cooldownMinutes);
}
