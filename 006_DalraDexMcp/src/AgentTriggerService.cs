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

    [LoggerMessage(Level = LogLevel.Warning, Message = "Rule-compile outage row could not be written for {AgentFolder}")]
    private partial void LogRulesCompileOutageRowFailed(Exception ex, string agentFolder);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Trigger refused for agent {AgentId} ({TriggerType}): settings file {SettingsPath} could not be used ({Kind}) — nothing was run")]
    private partial void LogTriggerRefusedSettingsUnreadable(string agentId, string triggerType, string settingsPath, string kind);

    [LoggerMessage(Level = LogLevel.Debug, Message = "HD-177: agent {AgentId} — {Count} watcher event(s) were a hand-off's own move; not a trigger")]
    private partial void LogHandOffMovesIgnored(string agentId, int count);

    [LoggerMessage(Level = LogLevel.Warning, Message = "HD-22: agent {AgentId} refused a dispatch at the delegation-chain depth ceiling ({Depth} >= {MaxDepth}) — the chain stops here, the agent stays Active")]
    private partial void LogDelegationChainDepthCeilingExceeded(string agentId, int depth, int maxDepth);

    [LoggerMessage(Level = LogLevel.Information, Message = "SC (a′): agent {AgentId} - {Count} files for rules that work per item; run as {Parts} runs, one per item")]
    private partial void LogPerItemSplit(string agentId, int count, int parts);

    [LoggerMessage(Level = LogLevel.Information, Message = "D-RES-1003b-2: agent {AgentId}'s run may hand off — {Targets} target(s), {Files} file(s)")]
    private partial void LogHandOffOfferOpened(string agentId, int targets, int files);

    [LoggerMessage(Level = LogLevel.Warning, Message = "HD-177: hand-off from {ParentId} left {Source} where it was — {Reason}")]
    private partial void LogHandOffNotDelivered(string parentId, string source, string reason);

    [LoggerMessage(Level = LogLevel.Warning, Message = "HD-177: parent delegation ledger write failed (parent={ParentId} → target={TargetFolder})")]
    private partial void LogParentDelegationLedgerFailed(Exception ex, string parentId, string targetFolder);

    [LoggerMessage(Level = LogLevel.Warning, Message = "HD-6: child delegation ledger write failed (parent={ParentId} → child={ChildId})")]
    private partial void LogChildDelegationLedgerFailed(Exception ex, string parentId, string childId);

    [LoggerMessage(Level = LogLevel.Debug, Message = "RP-5: rule {RuleId} already processed content {Hash} — skip (static)")]
    private static partial void LogRuleAlreadyProcessedStatic(ILogger logger, string ruleId, string hash);

    [LoggerMessage(Level = LogLevel.Warning, Message = "RP-5: dispatch ledger write failed for agent {AgentId} (static)")]
    private static partial void LogLedgerWriteFailedStatic(ILogger logger, Exception ex, string agentId);

    [LoggerMessage(Level = LogLevel.Warning, Message = "T12: inbound dedup probe failed (plugin={SourcePlugin}, messageId={MessageId}) — falling open")]
    private static partial void LogInboundDedupProbeFailedStatic(ILogger logger, Exception ex, string sourcePlugin, string messageId);

    [LoggerMessage(Level = LogLevel.Information, Message = "HD-165: agent {AgentId} - {Count} of its own chained write(s) matched no rule outside their lineage; not a trigger")]
    private partial void LogChainedOwnWritesUnfed(string agentId, int count);

    [LoggerMessage(Level = LogLevel.Information, Message = "T12: inbound message already processed (agent={AgentId}, plugin={SourcePlugin}, messageId={MessageId}) — skip")]
    private partial void LogInboundAlreadyProcessed(string agentId, string sourcePlugin, string messageId);

    [LoggerMessage(Level = LogLevel.Warning, Message = "RULE-LANE-2: rule={RuleId} output_template '{Template}' carries token(s) [{Tokens}] the runtime cannot expand — no expected path for this rule this turn; RP-5 credits it on completion alone")]
    private partial void LogRuleOutputTemplateUnresolvable(string ruleId, string template, string tokens);

    [LoggerMessage(Level = LogLevel.Information, Message = "RULE-LANE-2: rule={RuleId} output-template match — agent={AgentId}, execution={ExecutionId}, expected={ExpectedPath}")]
    private partial void LogRuleOutputMatch(string ruleId, string agentId, string executionId, string expectedPath);

    [LoggerMessage(Level = LogLevel.Warning, Message = "RULE-LANE-2: rule={RuleId} output-template MISMATCH (the run is Unfulfilled unless the file is on disk: rule_output_missing) — agent={AgentId}, execution={ExecutionId}, expected={ExpectedPath}, actualWrites={ActualWrites}")]
    private partial void LogRuleOutputMismatch(string ruleId, string agentId, string executionId, string expectedPath, string actualWrites);

    [LoggerMessage(Level = LogLevel.Information, Message = "Agent {AgentId} is not active, skipping trigger")]
    private partial void LogAgentNotActive(string agentId);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Agent {AgentId} points at {FolderPath}, which is not present — skipping trigger rather than running with no folder")]
    private partial void LogAgentFolderMissing(string agentId, string folderPath);

    [LoggerMessage(Level = LogLevel.Information, Message = "Agent {AgentId}: ignored {Count} change(s) written by its own execution — an agent does not trigger itself on its own output")]
    private partial void LogOwnWritesIgnored(string agentId, int count);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Could not read AGENTS.md at {FolderPath} to determine required plugins — running without the plugin-availability gate")]
    private partial void LogRequiredPluginsUnreadable(Exception ex, string folderPath);

    [LoggerMessage(Level = LogLevel.Information, Message = "Working agent execution started (session={SessionId}, agent={AgentId}, trigger={TriggerType})")]
    private partial void LogExecutionStarted(string sessionId, string agentId, string triggerType);

    [LoggerMessage(Level = LogLevel.Warning, Message = "onAgentComplete/onSessionMessage could not be raised (session={SessionId}, agent={AgentId})")]
    private partial void LogAgentCompleteNotifyFailed(Exception ex, string sessionId, string agentId);

    [LoggerMessage(Level = LogLevel.Error, Message = "The completion hook failed (session={SessionId}, agent={AgentId}); the run still reads Completed, but its earned rows may be missing")]
    private partial void LogOnCompletedHookFailed(Exception ex, string sessionId, string agentId);

    [LoggerMessage(Level = LogLevel.Information, Message = "Working agent execution completed (session={SessionId}, agent={AgentId}, resultLength={ResultLength})")]
    private partial void LogExecutionCompleted(string sessionId, string agentId, int resultLength);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Working agent execution unfulfilled (session={SessionId}, agent={AgentId}, reason={Reason})")]
    private partial void LogExecutionUnfulfilled(string sessionId, string agentId, string reason);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Working agent turn described a tool call but ran no tools — the call syntax landed in the reply instead of being invoked (session={SessionId}, agent={AgentId}, trigger={TriggerType})")]
    private partial void LogToolCallNarratedNotExecuted(string sessionId, string agentId, string triggerType);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Working agent execution timed out (session={SessionId}, agent={AgentId}): {Reason}")]
    private partial void LogExecutionTimeout(string sessionId, string agentId, string reason);

    [LoggerMessage(Level = LogLevel.Information, Message = "Working agent execution cancelled — the agent was removed while it ran (session={SessionId}, agent={AgentId}, after {ElapsedMs} ms)")]
    private partial void LogExecutionCancelledByRemoval(string sessionId, string agentId, int elapsedMs);

    [LoggerMessage(Level = LogLevel.Information, Message = "Agent {AgentId} removed: cancelled {Count} in-flight execution(s) and dropped its pending follow-up")]
    private partial void LogAgentRemovalCancelled(string agentId, int count);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Working agent execution failed — LLM error (session={SessionId}, agent={AgentId}): {ErrorMessage}")]
    private partial void LogExecutionLlmError(string sessionId, string agentId, string errorMessage);

    [LoggerMessage(Level = LogLevel.Error, Message = "Working agent execution failed (session={SessionId}, agent={AgentId})")]
    private partial void LogExecutionFailed(Exception ex, string sessionId, string agentId);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Agent {AgentId} execution failed, scheduling retry {RetryCount}/{MaxRetries} in {DelaySec}s")]
    private partial void LogRetryScheduled(string agentId, int retryCount, int maxRetries, int delaySec);

    [LoggerMessage(Level = LogLevel.Information, Message = "HD-167 B: agent {AgentId} retry {RetryCount} is told {Count} path(s) an earlier attempt already changed")]
    private partial void LogRetryCarriesWrites(string agentId, int retryCount, int count);

    [LoggerMessage(Level = LogLevel.Information, Message = "HD-66: plugin-hook notify suppressed for session {SessionId} (agent={AgentId}, channel={ChannelId}) — turn already sent via a messenger tool")]
    private partial void LogAgentCompleteNotifySuppressed(string sessionId, string agentId, string channelId);

    [LoggerMessage(Level = LogLevel.Information, Message = "Agent {AgentId} at {FolderPath} has no instructions yet (AGENTS.md is the untouched placeholder, no compiled rules, no global instructions) — {Trigger} ({ChangeCount} file change(s), schedule={ScheduleName}) watched, no run started")]
    private partial void LogNoInstructionsYet(string agentId, string folderPath, string trigger, int changeCount, string scheduleName);

    [LoggerMessage(Level = LogLevel.Trace, Message = "Session C: file-match diagnostic agent={AgentId} folder={FolderPath} changes={ChangeCount} matches={MatchCount} raw=[{RawPaths}] matched=[{MatchedRules}]")]
    private partial void LogFileMatchDiagnostic(string agentId, string folderPath, int changeCount, int matchCount, string rawPaths, string matchedRules);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Agent {AgentId} folder {FolderPath} received file change at path {CrossRootPath} that resolves outside the folder root; glob rules will not match this event (symlink/junction/cross-drive misconfiguration?)")]
    private partial void LogCrossRootPath(string agentId, string folderPath, string crossRootPath);

    [LoggerMessage(Level = LogLevel.Error, Message = "Agent {AgentId} max retries exceeded ({RetryCount}), setting status to Error")]
    private partial void LogMaxRetriesExceeded(string agentId, int retryCount);

    [LoggerMessage(Level = LogLevel.Warning, Message = "[{SessionId}] Agent {AgentId} failed at its closing reply ({Reason}) after {WrittenCount} write(s) landed — completed with a warning, not retried (HD-167)")]
    private partial void LogExecutionCompletedAnswerFailed(string sessionId, string agentId, string reason, int writtenCount);

    [LoggerMessage(Level = LogLevel.Information, Message = "HITL auto-approved: agent={AgentId}, action={Action}, category={Category}, trust={TrustLevel}")]
    private partial void LogHitlAutoApproved(string agentId, string action, string category, string trustLevel);

    [LoggerMessage(Level = LogLevel.Information, Message = "HITL waiting for human: agent={AgentId}, action={Action}, category={Category}")]
    private partial void LogHitlWaitingForHuman(string agentId, string action, string category);

    [LoggerMessage(Level = LogLevel.Warning, Message = "HITL denied: agent={AgentId}, action={Action}, category={Category}, trust={TrustLevel}")]
    private partial void LogHitlDenied(string agentId, string action, string category, string trustLevel);

    [LoggerMessage(Level = LogLevel.Warning, Message = "HITL timeout: agent={AgentId}, requestId={RequestId}")]
    private partial void LogHitlTimeout(string agentId, string requestId);

    [LoggerMessage(Level = LogLevel.Information, Message = "Notify-first timeout expired for agent {AgentId}, auto-executing")]
    private partial void LogNotifyFirstTimeoutAutoExecute(string agentId);

    [LoggerMessage(Level = LogLevel.Information, Message = "Notify-first timeout expired for agent {AgentId}, ignoring")]
    private partial void LogNotifyFirstTimeoutIgnored(string agentId);

    [LoggerMessage(Level = LogLevel.Debug, Message = "RP-5: rule {RuleId} already processed content {Hash} — skip")]
    private partial void LogRuleAlreadyProcessed(string ruleId, string hash);

    [LoggerMessage(Level = LogLevel.Warning, Message = "RP-5: dispatch ledger write failed for agent {AgentId}")]
    private partial void LogLedgerWriteFailed(Exception ex, string agentId);

    [LoggerMessage(Level = LogLevel.Warning, Message = "HD-6: delegation depth exceeded (parent={ParentId}, target={TargetFolder}, depth={Depth})")]
    private partial void LogDelegationDepthExceeded(string parentId, string targetFolder, int depth);

    [LoggerMessage(Level = LogLevel.Warning, Message = "HD-6: delegation cycle detected (parent={ParentId}, target={TargetFolder}) — skipped")]
    private partial void LogDelegationCycle(string parentId, string targetFolder);

    [LoggerMessage(Level = LogLevel.Warning, Message = "HD-6: delegation target folder has no registered agent (parent={ParentId}, target={TargetFolder})")]
    private partial void LogDelegationTargetMissing(string parentId, string targetFolder);

    [LoggerMessage(Level = LogLevel.Information, Message = "HD-6: delegation target inactive (parent={ParentId}, child={ChildId}) — skipped")]
    private partial void LogDelegationTargetInactive(string parentId, string childId);

    [LoggerMessage(Level = LogLevel.Information, Message = "HD-6: dispatching delegation (parent={ParentId} → child={ChildId}, rule={RuleId})")]
    private partial void LogDelegationDispatching(string parentId, string childId, string ruleId);

    [LoggerMessage(Level = LogLevel.Error, Message = "HD-6: delegation dispatch failed (parent={ParentId} → child={ChildId})")]
    private partial void LogDelegationDispatchFailed(Exception ex, string parentId, string childId);

    [LoggerMessage(Level = LogLevel.Information, Message = "Agent {AgentId}: this run takes the {Role} model tier ({Model})")]
    private partial void LogRunOnModelTier(string agentId, ModelRole role, string model);
}
