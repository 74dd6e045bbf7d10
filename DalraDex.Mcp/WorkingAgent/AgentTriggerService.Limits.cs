/*
 * Sets fixed time limits, tool-name lists and retry delays for the agent trigger service, and
 * declares its log messages. The execution ceiling is derived from the idle timeout: 5 minutes
 * times 40 gives 200 minutes. The log methods are partial, so the logging source generator writes
 * their bodies from each attribute's message template.
 */
using DalraDex.Mcp.WorkingAgent.SelfHealing;
using DalraDex.Rag.Services;
using Microsoft.Extensions.Logging;

namespace DalraDex.Mcp.WorkingAgent;

public sealed partial class AgentTriggerService : ITriggerEnvelopeHandler, IAgentEventPublisher
{
    /// <summary>
    /// How long a HITL approval may wait before it is resolved without a human.
    /// </summary>
    internal static readonly TimeSpan HitlTimeout = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Idle limit of a streaming execution.
    /// </summary>
    internal static readonly TimeSpan ExecutionIdleTimeout = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Hard duration ceiling on one execution.
    /// </summary>
    internal static readonly TimeSpan ExecutionCeiling = ExecutionIdleTimeout * 40;

    /// <summary>
    /// Tools that already deliver the turn's reply to a messenger channel.
    /// </summary>
    private static readonly HashSet<string> MessengerSendToolNames = new(StringComparer.Ordinal)
    {
        "send_telegram_message",
        "send_telegram_file",
        "send_discord_message",
        "send_discord_embed",
        "send_email",
        "slack_send_message",
    };

    /// <summary>
    /// Each delay is four times the one before: 2 seconds, then 8, then 32.
    /// </summary>
    private static readonly TimeSpan[] RetryDelays =
    [
        TimeSpan.FromSeconds(2),
        TimeSpan.FromSeconds(8),
        TimeSpan.FromSeconds(32),
    ];

    /// <summary>
    /// The tools a pick run is given: read-only file access plus <c>hand_off</c>.
    /// </summary>
    internal static readonly IReadOnlyList<string> PickRunTools =
    [
        "ReadFile",
        "ReadOfficeDocument",
        "GetFileMetadata",
        "ListDirectory",
        "read_document",
        "get_file_info",
        "hand_off",
    ];

    /// <summary>
    /// The Exception parameter is not a template placeholder; the generator attaches it to the
    /// entry as its exception, while agentFolder fills {AgentFolder}.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Warning, Message = "Rule-compile outage row could not be written for {AgentFolder}")]
    private partial void LogRulesCompileOutageRowFailed(Exception ex, string agentFolder);

    /// <summary>
    /// Parameters bind to placeholders by name, so kind fills {Kind}; renaming one side without the
    /// other makes the generator report a mismatch.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Warning, Message = "Trigger refused for agent {AgentId} ({TriggerType}): settings file {SettingsPath} could not be used ({Kind}) — nothing was run")]
    private partial void LogTriggerRefusedSettingsUnreadable(string agentId, string triggerType, string settingsPath, string kind);

    /// <summary>
    /// At Debug level, this entry is dropped unless the logger's minimum level allows Debug.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Debug, Message = "HD-177: agent {AgentId} — {Count} watcher event(s) were a hand-off's own move; not a trigger")]
    private partial void LogHandOffMovesIgnored(string agentId, int count);

    /// <summary>
    /// Depth and maxDepth fill the two sides of the comparison, so a depth of 5 against a ceiling
    /// of 5 logs as 5 &gt;= 5.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Warning, Message = "HD-22: agent {AgentId} refused a dispatch at the delegation-chain depth ceiling ({Depth} >= {MaxDepth}) — the chain stops here, the agent stays Active")]
    private partial void LogDelegationChainDepthCeilingExceeded(string agentId, int depth, int maxDepth);

    [LoggerMessage(Level = LogLevel.Information, Message = "SC (a′): agent {AgentId} - {Count} files for rules that work per item; run as {Parts} runs, one per item")]
    private partial void LogPerItemSplit(string agentId, int count, int parts);

    [LoggerMessage(Level = LogLevel.Information, Message = "D-RES-1003b-2: agent {AgentId}'s run may hand off — {Targets} target(s), {Files} file(s)")]
    private partial void LogHandOffOfferOpened(string agentId, int targets, int files);

    /// <summary>
    /// Reason is text supplied by the caller and appears after the dash.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Warning, Message = "HD-177: hand-off from {ParentId} left {Source} where it was — {Reason}")]
    private partial void LogHandOffNotDelivered(string parentId, string source, string reason);
}
