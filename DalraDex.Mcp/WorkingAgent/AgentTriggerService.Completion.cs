/*
 * Part of the trigger service that logs each stage of an agent run and decides what happens once a
 * run finishes. Most members are partial log methods whose bodies are generated from their
 * LoggerMessage attributes. Three helpers carry the logic. NotifyAgentCompleteObservedAsync raises
 * the plugin completion hook and logs any failure instead of letting it escape.
 * HasInstructionsForAutonomousRunAsync reads an agent's local AGENTS.md, the global AGENTS.md and
 * its compiled rules, then passes all three to the pure HasAutonomousInstructions check.
 * RuleHashesToRecord splits a run's per-rule content hashes into those recorded as done and those
 * withheld, based on the run's status and any outputs still unwritten.
 */
using ModelContextProtocol;
using DalraDex.Mcp.Sessions;
using Microsoft.Extensions.Logging;

namespace DalraDex.Mcp.WorkingAgent;

public sealed partial class AgentTriggerService : ITriggerEnvelopeHandler, DalraDex.Mcp.WorkingAgent.SelfHealing.IAgentEventPublisher
{
    /// <summary>
    /// Each LoggerMessage partial gets its body from the logging source generator, which matches
    /// each placeholder in the message template to the parameter of the same name, so a renamed
    /// parameter must also be renamed in its template.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Warning, Message = "Agent {AgentId} points at {FolderPath}, which is not present — skipping trigger rather than running with no folder")]
    private partial void LogAgentFolderMissing(string agentId, string folderPath);

    [LoggerMessage(Level = LogLevel.Information, Message = "Agent {AgentId}: ignored {Count} change(s) written by its own execution — an agent does not trigger itself on its own output")]
    private partial void LogOwnWritesIgnored(string agentId, int count);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Could not read AGENTS.md at {FolderPath} to determine required plugins — running without the plugin-availability gate")]
    private partial void LogRequiredPluginsUnreadable(string folderPath, Exception ex);

    [LoggerMessage(Level = LogLevel.Information, Message = "Working agent execution started (session={SessionId}, agent={AgentId}, trigger={TriggerType})")]
    private partial void LogExecutionStarted(string sessionId, string agentId, string triggerType);

    /// <summary>
    /// Raises the plugin completion notification for a finished run. The agent id is not passed to
    /// the hook and is used only for the failure log.
    /// </summary>
    private async Task NotifyAgentCompleteObservedAsync(
        string sessionId,
        string agentId,
        string channelId,
        AgentCompletion completion,
        IReadOnlyList<string> pluginAllowList,
        string replyTo)
    {
        // Any exception from the hook, including a cancellation, is caught here, so a failing
        // plugin cannot turn the finished run into a failed one for the caller.
        try
        {
            await _pluginHooks.NotifyAgentCompleteAsync(sessionId, channelId, completion, pluginAllowList, replyTo);
        }
        catch (Exception ex)
        {
            // Logged at Warning with the exception attached, and the method then returns normally,
            // so callers cannot tell from the result that the notification failed.
            LogAgentCompleteNotifyFailed(sessionId, agentId, ex);
        }
    }

    [LoggerMessage(Level = LogLevel.Warning, Message = "The run's reply was not delivered by the {Plugin} relay (session={SessionId}, agent={AgentId}): {Reason}")]
    private partial void LogReplyRelayNotDelivered(string sessionId, string agentId, string plugin, string reason);

    [LoggerMessage(Level = LogLevel.Warning, Message = "onAgentComplete/onSessionMessage could not be raised (session={SessionId}, agent={AgentId})")]
    private partial void LogAgentCompleteNotifyFailed(string sessionId, string agentId, Exception ex);

    /// <summary>
    /// Logged at Error because the hook failed after the run was marked Completed, so the status
    /// and the recorded rows can disagree.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Error, Message = "The completion hook failed (session={SessionId}, agent={AgentId}); the run still reads Completed, but its earned rows may be missing")]
    private partial void LogOnCompletedHookFailed(string sessionId, string agentId, Exception ex);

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
    private partial void LogExecutionFailed(string sessionId, string agentId, Exception ex);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Agent {AgentId} execution failed, scheduling retry {RetryCount}/{MaxRetries} in {DelaySec}s")]
    private partial void LogRetryScheduled(string agentId, int retryCount, int maxRetries, int delaySec);

    [LoggerMessage(Level = LogLevel.Information, Message = "HD-167 B: agent {AgentId} retry {RetryCount} is told {Count} path(s) an earlier attempt already changed")]
    private partial void LogRetryCarriesWrites(string agentId, int retryCount, int count);

    [LoggerMessage(Level = LogLevel.Information, Message = "HD-66: plugin-hook notify suppressed for session {SessionId} (agent={AgentId}, channel={ChannelId}) — turn already sent via a messenger tool")]
    private partial void LogAgentCompleteNotifySuppressed(string sessionId, string agentId, string channelId);

    /// <summary>
    /// Debug level, because debouncing a burst of file events is routine and would flood higher log
    /// levels.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Debug, Message = "RP-5: all {ChangeCount} file-change events for agent {AgentId} were debounce-skipped — dispatch aborted")]
    private partial void LogAllChangesDebounced(string agentId, int changeCount);

    [LoggerMessage(Level = LogLevel.Information, Message = "Agent {AgentId} at {FolderPath} has no instructions yet (AGENTS.md is the untouched placeholder, no compiled rules, no global instructions) — {Trigger} ({ChangeCount} file change(s), schedule={ScheduleName}) watched, no run started")]
    private partial void LogNoInstructionsYet(string agentId, string folderPath, string trigger, int changeCount, string scheduleName);

    /// <summary>
    /// Whether an agent has anything worth running AUTONOMOUSLY — a trigger firing on its own. An agent's
    /// rules live in its AGENTS.md (compiled into AGENTS.rules.json) and ALSO in the shared global AGENTS.md,
    /// which applies to EVERY agent — without counting it here an agent that only follows the shared global
    /// policy would never wake on its own. Empty in all places is an agent whose owner has not written
    /// anything yet, so it is held until there is something to follow.
    /// </summary>
    private async Task<bool> HasInstructionsForAutonomousRunAsync(WorkingAgentEntry agent)
    {
        // Stays null when the agent's folder does not exist, which the gate treats the same as an
        // AGENTS.md with no instructions.
        string? localMd = null;
        // The existence check comes first, so a missing folder is not reported as a read error.
        if (DotFilerManager.Exists(agent.FolderPath))
        {
            try
            {
                // Only IOException and UnauthorizedAccessException are caught here, and both count
                // as no local instructions. Any other exception propagates to the caller.
                localMd = await DotFilerManager.ReadAgentsMdAsync(agent.FolderPath);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Unreadable AGENTS.md counts as no local instructions.
                localMd = null;
            }
        }

        // Global instructions apply to every agent, so they count as something this agent is meant to follow.
        string? globalMd = await DotFilerManager.ReadGlobalAgentsMdAsync();

        // Compiled rules are the other place rules land; an agent that owns real rules there has something to do
        // even without an AGENTS.md of its own.
        var rules = _rulesReader.TryLoad(agent.FolderPath);
        // All three sources are loaded before the decision, so the gate below stays free of I/O
        // and can be called directly from tests.
        return HasAutonomousInstructions(globalMd, localMd, rules);
    }

    /// <summary>
    /// The pure gate behind <c>HasInstructionsForAutonomousRunAsync</c> — unit-testable without a running
    /// trigger service or a folder on disk. An agent may act on any of the three sources: its own AGENTS.md,
    /// the shared global AGENTS.md, or rules the compiler has already emitted.
    /// </summary>
    internal static bool HasAutonomousInstructions(
        string? globalMd,
        string? localMd,
        DalraDex.Mcp.WorkingAgent.CompiledRules.CompiledRulesDocument? rules)
    {
        // Returns false only when all three sources are empty. The rules pattern matches when
        // rules is null, when Rules is null, or when Count is zero. For example, a folder with no
        // AGENTS.md, a global file with instructions and no compiled rules still returns true.
        if (!DotFilerManager.HasInstructions(localMd) &&
            !DotFilerManager.HasInstructions(globalMd) &&
            rules?.Rules is not { Count: > 0 })
        {
            return false;
        }

        // Any single source is enough. No source is ranked above another, and local and global
        // content are not merged here.
        return true;
    }

    /// <summary>
    /// Trace level, because it dumps the raw paths and matched rules of every change batch.
    /// </summary>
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

    [LoggerMessage(Level = LogLevel.Information, Message = "HD-168: {Count} file change(s) for agent {AgentId} match none of its {RuleCount} compiled rule(s) — no run started (first: {ChangeType} {Path})")]
    private partial void LogNoRuleMatchedFileEvent(string agentId, int count, int ruleCount, string changeType, string path);

    [LoggerMessage(Level = LogLevel.Information, Message = "RP-5: all {MatchCount} matched rules already processed for agent {AgentId} — dispatch skipped")]
    private partial void LogAllRulesAlreadyProcessed(string agentId, int matchCount);

    /// <summary>
    /// The withheld ids passed in here come from the out list filled by RuleHashesToRecord.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Information, Message = "RP-5: dedup row withheld for rule(s) {RuleIds} — agent {AgentId} execution {ExecutionId} ended {Status}, or ended Completed without writing every output the rule declares; the same content will run again if dropped again")]
    private partial void LogDispatchLedgerWithheld(string agentId, string executionId, AgentExecutionStatus status, IReadOnlyList<string> ruleIds);

    /// <summary>
    /// Which per-rule dedup rows an execution's dispatch batch may record as done. A rule only records once the
    /// execution completed and no output it still owes is left unwritten; otherwise it is withheld, and the same
    /// content dispatches the rule again. Withheld rules are returned so the ledger decision is legible in the log.
    /// </summary>
    internal static Dictionary<string, string> RuleHashesToRecord(
        AgentExecutionStatus status,
        IReadOnlyDictionary<string, string> ruleHashes,
        IReadOnlyList<ExpectedRuleOutput> expectedOutputs,
        IReadOnlyList<string> writtenPaths,
        out List<string> withheldRuleIds)
    {
        // Rule ids are compared ordinally, so ids differing only in letter case are kept as
        // separate entries.
        var toRecord = new Dictionary<string, string>(StringComparer.Ordinal);
        // The out list is always freshly created. An empty ruleHashes therefore yields an empty
        // dictionary and an empty withheld list, not null.
        withheldRuleIds = new List<string>();
        foreach (var (ruleId, hash) in ruleHashes)
        {
            // The status is checked again for each rule. Any status other than Completed withholds
            // every rule, so a failed or cancelled run records nothing and the same content can
            // dispatch again.
            var completed = status == AgentExecutionStatus.Completed;
            if (completed)
            {
                // Each claim yielded by OwedOutputs, which is given WasExpectedPathWritten as its
                // predicate over the written paths, is checked for this rule.
                foreach (var claim in OwedOutputs(expectedOutputs, e => WasExpectedPathWritten(e, writtenPaths)))
                {
                    // A claim blocks recording only if it belongs to this rule and
                    // WasExpectedPathWritten reports its path as not written. For example, take a
                    // Completed run with hashes {A: h1, B: h2}. If an unwritten claim for B is
                    // yielded, A is recorded with h1 and B lands in the withheld list.
                    if (claim.RuleId == ruleId && !WasExpectedPathWritten(claim, writtenPaths))
                    {
                        completed = false;
                        // One unwritten claim is enough to withhold the rule, so the rest of the
                        // claims are not examined.
                        break;
                    }
                }
            }

            // Each rule ends up in exactly one of the two outputs, either toRecord with its hash
            // or the withheld list by id.
            if (completed)
                toRecord[ruleId] = hash;
            else
                withheldRuleIds.Add(ruleId);
        }

        // Only the recorded hashes are returned. The withheld ids reach the caller through the out
        // parameter so they can be logged.
        return toRecord;
    }

    /// <summary>
    /// The exception comes first in this signature. The generator still attaches it to the log
    /// entry instead of formatting it into the message.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Warning, Message = "RP-5: dispatch ledger write failed for agent {AgentId}")]
    private partial void LogLedgerWriteFailed(Exception ex, string agentId);
}
