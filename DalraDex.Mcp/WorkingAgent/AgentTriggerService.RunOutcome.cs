/*
 * Works out how an agent run ended and what to report about it. It builds run-end events, and it
 * checks whether declared rule outputs, due replies and claimed tool calls really happened. From
 * those checks it picks warnings and unfulfilled reasons, and it adds host-verified corrections to
 * the model's text. It also settles HITL requests against the folder's trust settings, using the
 * shared `_pendingHitlRequests` map keyed `agentId:hitlId` while a human is asked. Finally, it
 * matches compiled rules to a trigger envelope. `UnfulfilledReasonFor` consults
 * `StoppedAfterDeclaredWork` first, and the same budget reason, once accepted, feeds
 * `CompletedRunWarning` as `stoppedAfterOutputs`.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using DalraDex.Mcp.Hosting;
using DalraDex.Mcp.Plugins;
using DalraDex.Mcp.WorkingAgent.CompiledRules;
using DalraDex.Mcp.Sessions;
using DalraDex.Mcp.WorkingAgent.Delegation;
using DalraDex.Mcp.WorkingAgent.Pipeline;
using DalraDex.Mcp.WorkingAgent.SelfHealing;
using DalraDex.Mcp.WorkingAgent.Templates;
using MelnoTro.Host.Protocol;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Protocol;

namespace DalraDex.Mcp.WorkingAgent;

/// <summary>
/// Service that bridges the trigger system with agent executions, providing trust level checks.
/// </summary>
public sealed partial class AgentTriggerService : ITriggerEnvelopeHandler, IAgentEventPublisher
{
    /// <summary>
    /// Builds the common end-of-run event from the agent id and the execution's identity, trigger
    /// and action fields; `AttemptEnded` extends it.
    /// </summary>
    private static AgentExecutionEvent RunEnded(
        WorkingAgentEntry agent,
        AgentExecutionEntry execution,
        string type,
        long durationMs) =>
        new()
        {
            AgentId = agent.Id,
            ExecutionId = execution.Id,
            Type = type,
            TriggerType = execution.TriggerType,
            DurationMs = (int)durationMs,
            ScheduleName = execution.ScheduleName,
            TriggerFiles = execution.TriggerFiles,
            ActionsTaken = execution.ActionsTaken
        };

    /// <summary>
    /// Copies the `RunEnded` event with a `with` expression and adds per-attempt data: tools
    /// called, sends, reroute, answerer, failure message, and the session's guard snapshot as it
    /// stands at this call.
    /// </summary>
    private static AgentExecutionEvent AttemptEnded(
        WorkingAgentEntry agent,
        AgentExecutionEntry execution,
        AgentSession session,
        string type,
        long durationMs) =>
        RunEnded(agent, execution, type, durationMs) with
        {
            ToolsCalled = execution.ToolsCalled,
            ToolCalls = execution.ToolCalls,
            Sent = execution.Sent,
            Guards = session.GuardsSnapshot(),
            ReroutedFrom = execution.ReroutedFrom,
            AnsweredBy = execution.AnsweredBy,
            FailureMessage = execution.FailureMessage
        };

    /// <summary>
    /// Rule ids whose declared outputs cannot be written because the folder's
    /// trigger tool scope is <c>none</c> or <c>read-only</c>.
    /// </summary>
    internal static IReadOnlyList<string> UnwritableRuleOutputs(
        string? triggerToolScope,
        IReadOnlyList<ExpectedRuleOutput> expectedOutputs)
    {
        // With no expected outputs, or no scope set, nothing is flagged; a blank scope places no
        // limit here.
        if (expectedOutputs.Count == 0 || string.IsNullOrWhiteSpace(triggerToolScope))
        {
            return Array.Empty<string>();
        }

        // The scope is trimmed and compared case-insensitively, so " Read-Only " also counts as
        // writing nothing.
        var scope = triggerToolScope.Trim();
        var writesNothing =
            string.Equals(scope, "none", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(scope, "read-only", StringComparison.OrdinalIgnoreCase);
        if (!writesNothing)
        {
            return Array.Empty<string>();
        }

        // Each rule id appears once even if the rule declares several outputs; ids that differ
        // only in case stay separate under the ordinal comparer.
        return expectedOutputs
            .Select(o => o.RuleId)
            .Distinct(StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Turns compiled rules into one expected output per rule with a non-blank output template,
    /// using the template itself as the path, then applies the scope check above.
    /// </summary>
    internal static IReadOnlyList<string> UnwritableRuleOutputsOf(
        string? triggerToolScope,
        CompiledRulesDocument? rules)
    {
        if (rules is null || rules.Rules.Count == 0)
        {
            return Array.Empty<string>();
        }

        var outputs = rules.Rules
            .Where(r => !string.IsNullOrWhiteSpace(r.OutputTemplate))
            .Select(r => new ExpectedRuleOutput(r.Id, r.OutputTemplate, null, false))
            .ToList();
        return UnwritableRuleOutputs(triggerToolScope, outputs);
    }

    [LoggerMessage(
        Level = LogLevel.Warning,
        Message = "RULE-LANE-3: rule(s) [{Rules}] declare an output template this folder's trigger_tool_scope={Scope} cannot write — the run will not produce them; change the scope or the rule (agent={AgentId})")]
    private partial void LogRuleOutputsUnwritableUnderScope(string agentId, string scope, string rules);

    /// <summary>
    /// A configured trigger scope always wins. Only when none is set and the run picks hand-offs
    /// only is the turn narrowed to `PickRunTools`; otherwise the result is null.
    /// </summary>
    internal static TurnToolScope? ScopeForRun(AgentSettingsDto settings, bool picksHandOffsOnly)
    {
        var scope = ResolveTriggerToolScope(settings);
        if (scope is null)
        {
            if (!picksHandOffsOnly)
            {
                return null;
            }

            scope = TurnToolScope.OnlyOffered(PickRunTools);
        }

        return scope;
    }

    /// <summary>
    /// A blank setting means unset. A parse failure surfaces as `ArgumentException` and is
    /// rewrapped with a message pointing at settings.json; any other exception type passes through
    /// unchanged.
    /// </summary>
    internal static TurnToolScope? ResolveTriggerToolScope(AgentSettingsDto settings)
    {
        if (string.IsNullOrWhiteSpace(settings.TriggerToolScope))
        {
            return null;
        }

        try
        {
            return TurnToolScope.Parse(settings.TriggerToolScope, null, null);
        }
        catch (ArgumentException ex)
        {
            throw new InvalidOperationException(
                $"settings.json trigger_tool_scope is not valid: {ex.Message} Fix the setting and trigger again.",
                ex);
        }
    }

    [GeneratedRegex(@"\b(?:used|call(?:ed|s)?|invok(?:ed|es)|ran)\s+the\s+`([A-Za-z_][A-Za-z0-9_]*)`\s+tool", RegexOptions.IgnoreCase)]
    private static partial Regex ClaimedToolUsePattern();

    /// <summary>
    /// Appends a note listing offered tools the text claims were used but that
    /// are missing from this turn's tool-call record.
    /// </summary>
    internal static string AppendUncalledToolNarrationCorrection(
        string text,
        IReadOnlyList<string> toolsCalled,
        IReadOnlyList<string>? offeredToolNames)
    {
        // Only offered tools can be flagged, so without an offered list there is nothing to check
        // and the text is returned as given.
        if (offeredToolNames is null || offeredToolNames.Count == 0)
        {
            return text;
        }

        var calledSet = new HashSet<string>(toolsCalled, StringComparer.OrdinalIgnoreCase);
        var offeredSet = new HashSet<string>(offeredToolNames, StringComparer.OrdinalIgnoreCase);
        var uncalled = ClaimedToolUsePattern().Matches(text)
            .Select(m => m.Groups[1].Value)
            .Where(name => offeredSet.Contains(name) && !calledSet.Contains(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (uncalled.Count == 0)
        {
            return text;
        }

        // The note goes after the original text, which is left untouched, so readers see the claim
        // and the correction together.
        var sb = new StringBuilder(text);
        sb.AppendLine();
        sb.AppendLine("\n---\n⚠ Host-verified: the following tool(s) were claimed as used above but were NOT actually called this turn:");
        foreach (var name in uncalled)
        {
            sb.AppendLine(CultureInfo.InvariantCulture, $"- `{name}` — not in this turn's tool-call record");
        }

        return sb.ToString();
    }

    /// <summary>
    /// Returns at most one warning, in fixed priority: answer failure, then unanswered external
    /// message, then fact mismatches, then a budget stop after outputs were written.
    /// </summary>
    internal static ExecutionWarning? CompletedRunWarning(
        string? answerWarning,
        bool externalUnanswered,
        IReadOnlyList<FactMismatch>? factMismatches = null,
        string? stoppedAfterOutputs = null)
    {
        if (answerWarning != null)
        {
            return new ExecutionWarning("answer_failed", answerWarning);
        }

        if (externalUnanswered)
        {
            return new ExecutionWarning("external_unanswered", ExternalUnansweredWarning);
        }

        if (factMismatches is { Count: > 0 })
        {
            return new ExecutionWarning("fact_mismatch", FactMismatchWarning(factMismatches));
        }

        // Any other stop reason, including null, yields no warning.
        return stoppedAfterOutputs switch
        {
            "step_limit_reached" => new ExecutionWarning("step_limit_after_outputs", StepLimitAfterOutputsWarning),
            "tool_loop_stopped" => new ExecutionWarning("loop_stop_after_outputs", LoopStopAfterOutputsWarning),
            _ => null
        };
    }

    /// <summary>
    /// The budget stop reason when the run hit its step or loop limit only after
    /// every declared output (and any due reply) was written; otherwise null.
    /// </summary>
    internal static string? StoppedAfterDeclaredWork(
        string? reportedReason,
        bool hadLlmError,
        IReadOnlyList<string> missingOutputs,
        bool replyMissing,
        int declaredOutputs)
    {
        // The pattern binds as `!hadLlmError && (reportedReason is "step_limit_reached" or
        // "tool_loop_stopped")`. Example: step_limit_reached with no error, 2 declared outputs,
        // none missing and no reply missing returns step_limit_reached. With 0 declared outputs it
        // returns null, since there was no declared work to have finished.
        var stoppedAtBudget = !hadLlmError && reportedReason is "step_limit_reached" or "tool_loop_stopped";
        if (!stoppedAtBudget || declaredOutputs <= 0 || missingOutputs.Count != 0 || replyMissing)
        {
            return null;
        }

        return reportedReason;
    }

    /// <summary>
    /// Needs at least one mismatch because it reads index 0. Only the first mismatch is phrased in
    /// full; the rest are counted.
    /// </summary>
    internal static string FactMismatchWarning(IReadOnlyList<FactMismatch> mismatches)
    {
        var first = mismatches[0];
        var fileName = Path.GetFileName(first.File);
        // A `date_taken` fact is worded as a date. Every other fact is worded as location: a null
        // written value means the field was left empty, anything else means it is only partly
        // there.
        var sentence = (first.Fact, first.Written) switch
        {
            ("date_taken", var written) => $"{fileName} says {written}, but the photo's date taken is {first.Recorded}.",
            (_, null) => $"{fileName} leaves the photo's location empty ({first.Recorded}).",
            (_, var written) => $"{fileName} has only part of the photo's location ({written}; the photo records {first.Recorded})."
        };

        if (mismatches.Count == 1)
        {
            return sentence;
        }

        // Example: 3 mismatches give the first sentence plus "2 more facts do not match the
        // photo."
        return $"{sentence} {mismatches.Count - 1} more {(mismatches.Count == 2 ? "fact does" : "facts do")} not match the photo.";
    }

    /// <summary>
    /// Needs at least one missing path. Example: ["/a/out.md", "/a/b.md"] names the files as
    /// "out.md and 1 more file".
    /// </summary>
    internal static string OutputMissingWarning(
        IReadOnlyList<string> missingOutputs,
        bool fileTriggered,
        OutputBlock block = OutputBlock.None)
    {
        var firstName = Path.GetFileName(missingOutputs[0]);
        var files = missingOutputs.Count == 1
            ? firstName
            : $"{firstName} and {missingOutputs.Count - 1} more {(missingOutputs.Count == 2 ? "file" : "files")}";

        // The block reason picks the wording. The default case tells the user how the run will
        // repeat: by saving again when a file triggered it, otherwise at the next trigger.
        return block switch
        {
            OutputBlock.TrustForbidsWriting =>
                $"This run could not write {files}: this folder's trust level does not let it create or change files. " +
                "To let it, choose a higher trust level for this folder.",
            OutputBlock.WriteUnanswered =>
                $"This run did not write {files}: this folder's trust level asks you to approve writing files, and no one " +
                $"answered within {HitlTimeout.TotalMinutes:0} minutes. To let this folder write on its own, choose a higher trust level for it.",
            _ =>
                $"This run finished without writing {files}, which this folder's instructions ask for. " +
                (fileTriggered ? "Save the file again to run it once more." : "It runs again the next time it is triggered.")
        };
    }

    /// <summary>
    /// Writing counts as possible if create or modify appears in either the auto or the confirm
    /// list. When neither does, trust forbids writing whatever `writeUnanswered` says.
    /// </summary>
    internal static OutputBlock OutputBlockFor(TrustSettings trust, bool writeUnanswered)
    {
        var mayWrite =
            ContainsCategory(trust.AutoActions, "create") ||
            ContainsCategory(trust.AutoActions, "modify") ||
            ContainsCategory(trust.ConfirmActions, "create") ||
            ContainsCategory(trust.ConfirmActions, "modify");
        if (!mayWrite)
        {
            return OutputBlock.TrustForbidsWriting;
        }

        return writeUnanswered ? OutputBlock.WriteUnanswered : OutputBlock.None;
    }

    /// <summary>
    /// An output counts as written if its path was recorded. When `writtenSinceUtc` is given, it
    /// also counts if the file exists on disk and changed since then.
    /// </summary>
    internal static IReadOnlyList<string> MissingRuleOutputs(
        IReadOnlyList<ExpectedRuleOutput> expectedOutputs,
        IReadOnlyList<string> writtenPaths,
        DateTime? writtenSinceUtc = null) =>
        MissingOf(expectedOutputs, e =>
            WasExpectedPathWritten(e, writtenPaths) ||
            (writtenSinceUtc is { } sinceUtc && WrittenOnDiskSince(e.ResolvedPath, sinceUtc)));

    /// <summary>
    /// `OwedOutputs` first narrows which outputs are owed; those not written are reduced to
    /// distinct paths, compared case-insensitively.
    /// </summary>
    private static IReadOnlyList<string> MissingOf(
        IReadOnlyList<ExpectedRuleOutput> expectedOutputs,
        Func<ExpectedRuleOutput, bool> written) =>
    [
        .. OwedOutputs(expectedOutputs, written)
            .Where(e => !written(e))
            .Select(e => e.ResolvedPath)
            .Distinct(StringComparer.OrdinalIgnoreCase)
    ];

    /// <summary>
    /// Two seconds are taken off the start time, so a change stamped slightly before `sinceUtc`
    /// still counts as written.
    /// </summary>
    private static bool WrittenOnDiskSince(string path, DateTime sinceUtc) =>
        File.Exists(path) && TouchedSince(path, sinceUtc - TimeSpan.FromSeconds(2), true);

    /// <summary>
    /// Decides the unfulfilled reason in order. A budget stop after all declared work counts as
    /// fulfilled and returns null. Any other reported reason is returned as is. An LLM error with
    /// no reason returns null. After that come missing outputs, then a missing reply.
    /// </summary>
    internal static string? UnfulfilledReasonFor(
        string? reportedReason,
        bool hadLlmError,
        IReadOnlyList<string> missingOutputs,
        bool replyMissing = false,
        int declaredOutputs = 0)
    {
        if (StoppedAfterDeclaredWork(reportedReason, hadLlmError, missingOutputs, replyMissing, declaredOutputs) != null)
        {
            return null;
        }

        if (reportedReason != null)
        {
            return reportedReason;
        }

        if (hadLlmError)
        {
            return null;
        }

        // Example: no reported reason, no error and missing ["x.md"] give "rule_output_missing"
        // even if the reply is also missing.
        if (missingOutputs.Count > 0)
        {
            return "rule_output_missing";
        }

        return replyMissing ? "reply_not_sent" : null;
    }

    /// <summary>
    /// Returns the tools one of which must be called to reply. The reply plugin must be among the
    /// required plugins and must not relay session messages. `RelayPluginDue` covers the relaying
    /// case, so for one plugin at most one of the two yields a result.
    /// </summary>
    internal static IReadOnlyList<string> ReplyToolsDue(
        string? replyPlugin,
        IReadOnlyList<string> requiredPlugins,
        PluginCapabilityIndex? index)
    {
        if (string.IsNullOrWhiteSpace(replyPlugin) || index is null)
        {
            return Array.Empty<string>();
        }

        if (!requiredPlugins.Contains(replyPlugin, StringComparer.OrdinalIgnoreCase))
        {
            return Array.Empty<string>();
        }

        if (index.RelaysSessionMessages(replyPlugin))
        {
            return Array.Empty<string>();
        }

        return index.ToolsOf(replyPlugin);
    }

    /// <summary>
    /// Any status other than Completed or Unfulfilled maps to "failed". A null duration reports as
    /// 0, and the failure message is dropped for completed runs.
    /// </summary>
    internal static AgentCompletion CompletionOf(AgentExecutionEntry execution)
    {
        var status = execution.Status switch
        {
            AgentExecutionStatus.Completed => "completed",
            AgentExecutionStatus.Unfulfilled => "unfulfilled",
            _ => "failed"
        };

        return new AgentCompletion(
            execution.ActionsTaken,
            execution.DurationMs ?? 0,
            status,
            status == "completed" ? null : execution.FailureMessage);
    }

    /// <summary>
    /// Returns the reply plugin only when it is required and relays session messages itself;
    /// otherwise null.
    /// </summary>
    internal static string? RelayPluginDue(
        string? replyPlugin,
        IReadOnlyList<string> requiredPlugins,
        PluginCapabilityIndex? index)
    {
        if (string.IsNullOrWhiteSpace(replyPlugin) ||
            index is null ||
            !requiredPlugins.Contains(replyPlugin, StringComparer.OrdinalIgnoreCase) ||
            !index.RelaysSessionMessages(replyPlugin))
        {
            return null;
        }

        return replyPlugin;
    }

    /// <summary>
    /// A reply is missing only when reply tools exist and no called tool matches one exactly. This
    /// match is ordinal, unlike the case-insensitive plugin checks above.
    /// </summary>
    internal static bool ReplyMissing(IReadOnlyList<string> replyTools, IReadOnlyCollection<string> toolsCalled) =>
        replyTools.Count > 0 && !toolsCalled.Any(t => replyTools.Contains(t, StringComparer.Ordinal));

    /// <summary>
    /// Each tuple is (action, target, reason), read in that order when listed.
    /// </summary>
    internal static string AppendHitlDenialCorrection(string text, List<(string, string, string)> deniedActions)
    {
        if (deniedActions.Count == 0)
        {
            return text;
        }

        var sb = new StringBuilder(text);
        sb.AppendLine();
        sb.AppendLine("\n---\n⚠ Host-verified: the following action(s) were DENIED and did NOT happen, regardless of what the text above says:");
        foreach (var (action, target, reason) in deniedActions)
        {
            sb.AppendLine(CultureInfo.InvariantCulture, $"- {action} on {target}: denied ({reason})");
        }

        return sb.ToString();
    }

    /// <summary>
    /// Keeps at most the first 20 sends, and returns null rather than an empty list when nothing
    /// was sent.
    /// </summary>
    internal static List<OutboundSend>? SentRecord(IReadOnlyList<OutboundSend> sends) =>
        sends.Count == 0 ? null : sends.Take(20).ToList();

    /// <summary>
    /// Answers a HITL request by trust level: auto-approved actions pass at once,
    /// confirm actions wait for the human up to <see cref="HitlTimeout"/>, all else is denied.
    /// </summary>
    private async Task<(bool Approved, string Reason, bool TimedOut, bool AskedHuman)> ResolveHitlAsync(
        string agentId,
        string executionId,
        HitlRequestEvent hitl,
        AgentSession session,
        TrustSettings trust,
        string trustCategory,
        CancellationToken ct)
    {
        // The auto list is checked before the confirm list, so a category in both is approved at
        // once without asking.
        if (trust.AutoActions.Exists(a => string.Equals(a, trustCategory, StringComparison.OrdinalIgnoreCase)))
        {
            var reason = $"auto-approved (trust-level={trust.Level}, category={trustCategory})";
            session.EnqueueCommand(new HitlResponseRequest(true, reason, hitl.Id, null, false));
            LogHitlAutoApproved(agentId, hitl.Action, trustCategory, trust.Level);
            return (true, reason, false, false);
        }

        if (trust.ConfirmActions.Exists(a => string.Equals(a, trustCategory, StringComparison.OrdinalIgnoreCase)))
        {
            LogHitlWaitingForHuman(agentId, hitl.Action, trustCategory);
            // The pending entry is stored under `agentId:hitlId` before waiting, so a human's
            // answer can find it and complete its `ResponseTcs`.
            var entry = new PendingHitlEntry { Session = session, ExecutionId = executionId };
            var key = $"{agentId}:{hitl.Id}";
            _pendingHitlRequests[key] = entry;
            try
            {
                // The wait ends on the timeout or on the caller's token, whichever comes first.
                using var hitlCts = new CancellationTokenSource(HitlTimeout);
                using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, hitlCts.Token);
                var (approved, reason) = await entry.ResponseTcs.Task.WaitAsync(linkedCts.Token);
                session.EnqueueCommand(new HitlResponseRequest(approved, reason, hitl.Id, null, false));
                // A null reason from the responder is replaced with a default approved or denied
                // text. The returned flags mark the request as answered by a human and not timed
                // out.
                return (approved, reason ?? (approved ? "approved by user" : "denied by user"), false, true);
            }
            catch (OperationCanceledException)
            {
                // The pending entry is removed here, so an answer arriving after this point finds
                // no entry. Caller cancellation also lands in this branch and is reported with the
                // timed-out denial.
                _pendingHitlRequests.TryRemove(key, out _);
                var reason = $"denied: HITL approval timed out after {HitlTimeout.TotalSeconds}s";
                session.EnqueueCommand(new HitlResponseRequest(false, reason, hitl.Id, null, false));
                LogHitlTimeout(agentId, hitl.Id);
                return (false, reason, true, true);
            }
        }

        // A category in neither list is denied without asking anyone.
        var denial = $"denied: action '{hitl.Action}' (category={trustCategory}) not permitted at trust-level={trust.Level}";
        session.EnqueueCommand(new HitlResponseRequest(false, denial, hitl.Id, null, false));
        LogHitlDenied(agentId, hitl.Action, trustCategory, trust.Level);
        return (false, denial, false, false);
    }

    /// <summary>
    /// Text longer than `MaxResultLength` is cut to that length and the marker is appended, so the
    /// result can exceed the cap by the marker's length.
    /// </summary>
    private static string Truncate(string text) =>
        text.Length <= MaxResultLength
            ? text
            : string.Concat(text.AsSpan(0, MaxResultLength), "... [truncated]".AsSpan());

    /// <summary>
    /// Detects tool-call markup written as plain text instead of a real tool call, using three
    /// known markers in any case.
    /// </summary>
    private static bool LooksLikeNarratedToolCall(string text) =>
        text.Contains("<tool_call>", StringComparison.OrdinalIgnoreCase) ||
        text.Contains("<function=", StringComparison.OrdinalIgnoreCase) ||
        text.Contains("<|tool_call|>", StringComparison.OrdinalIgnoreCase);

    private string? ResolveRuleContext(string folderPath, TriggerEnvelope envelope) =>
        ResolveRuleState(folderPath, envelope).Context;

    /// <summary>
    /// Returns the rule context, the matches and the total compiled rule count. With no rules file,
    /// the count is 0. With no match, the context is null but the real count is kept, which
    /// `StartsNoTurnForUnmatchedEvent` depends on.
    /// </summary>
    private RuleResolution ResolveRuleState(
        string folderPath,
        TriggerEnvelope envelope,
        bool isDelegationChild = false,
        Func<CompiledRule, FileChangeInfo, bool>? eligible = null)
    {
        var rules = _rulesReader.TryLoad(folderPath);
        if (rules is null)
        {
            return new RuleResolution(null, Array.Empty<TriggerRuleMatch>(), 0);
        }

        // Cross-root paths are only logged for top-level runs; delegation children skip this.
        if (!isDelegationChild)
        {
            foreach (var crossRootPath in TriggerRuleMatcher.GetCrossRootPaths(envelope, folderPath))
            {
                LogCrossRootPath(envelope.AgentId, folderPath, crossRootPath);
            }
        }

        var matches = TriggerRuleMatcher.MatchWithCaptures(rules, envelope, folderPath, eligible);
        if (matches.Count == 0)
        {
            return new RuleResolution(null, Array.Empty<TriggerRuleMatch>(), rules.Rules.Count);
        }

        var context = BuildRuleContextSection(matches, _pluginCapabilityIndex, _templateExpander, envelope.TriggeredAt);
        return new RuleResolution(context, matches, rules.Rules.Count);
    }

    /// <summary>
    /// Skips the turn only when compiled rules exist, none matched, and the run is not a delegated
    /// child; with no rules at all a turn still starts.
    /// </summary>
    internal static bool StartsNoTurnForUnmatchedEvent(int compiledRuleCount, int matchCount, bool isDelegatedChild) =>
        compiledRuleCount > 0 && matchCount == 0 && !isDelegatedChild;

    /// <summary>
    /// Wraps plain rules as matches with no captures and the trigger file path from the template
    /// context. The fire time defaults to the current UTC time when no context is given.
    /// </summary>
    internal static string BuildRuleContextSection(
        IReadOnlyList<CompiledRule> matchedRules,
        PluginCapabilityIndex? index = null,
        IOutputTemplateExpander? templateExpander = null,
        TemplateContext? templateContext = null)
    {
        var matches = new List<TriggerRuleMatch>(matchedRules.Count);
        foreach (var rule in matchedRules)
        {
            matches.Add(new TriggerRuleMatch(rule, Array.Empty<string>(), templateContext?.TriggerFilePath, null));
        }

        var firedAt = templateContext?.FiredAt ?? DateTimeOffset.UtcNow;
        return BuildRuleContextSection(matches, index, templateExpander, firedAt);
    }

    /// <summary>
    /// Holds one waiting HITL request: the session to answer and the execution it belongs to. Each
    /// entry creates its own `ResponseTcs`, which the wait above awaits.
    /// </summary>
    private sealed record PendingHitlEntry
    {
        public required AgentSession Session { get; init; }
        public required string ExecutionId { get; init; }
        public TaskCompletionSource<(bool Approved, string Reason)> ResponseTcs { get; } = new();
    }
}
