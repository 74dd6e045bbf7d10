using DalraDex.IO;
using DalraDex.Mcp.Plugins;
using DalraDex.Mcp.WorkingAgent.CompiledRules;
using DalraDex.Mcp.WorkingAgent.SelfHealing;
using DalraDex.Mcp.WorkingAgent.Delegation;
using DalraDex.Mcp.WorkingAgent.Templates;
using DalraDex.Wire;
using Microsoft.Extensions.Logging;

namespace DalraDex.Mcp.WorkingAgent;

/// <summary>
/// Executes agent run-inputs (file changes, schedules, manual triggers).
/// </summary>
public sealed partial class AgentTriggerService : ITriggerEnvelopeHandler, IAgentEventPublisher
{
    /// <summary>Every name <b>another</b> parted rule fixes its output to.</summary>
    private static List<string> ForeignTo(List<IReadOnlyList<string>> owned, int index)
    {
        // Names are compared ignoring case, so a name this part also owns is never forbidden to
        // it, even spelled differently. Example: owned = [[a.md], [b.md, A.md]], index 0 gives
        // [b.md].
        var own = new HashSet<string>(owned[index], StringComparer.OrdinalIgnoreCase);
        return owned.Where((_, i) => i != index)
                    .SelectMany(p => p)
                    .Where(p => !own.Contains(p))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
    }

    /// <summary>
    /// <b>The write-scope of a run</b>: the names other rules own, and for an
    /// item run the names its items may take. <c>null</c> when the run writes freely.
    /// </summary>
    private RunWriteScope? WriteScopeFor(
        string folder,
        IReadOnlyList<TriggerRuleMatch> activeMatches,
        IReadOnlyList<FileChangeInfo> changes,
        IReadOnlyList<ExpectedRuleOutput> expectedOutputs,
        bool splitPart,
        IReadOnlyList<string>? foreign)
    {
        // A run that is not an item run is limited only by the names other parted rules own, and
        // writes freely when there are none.
        if (!IsItemRun(activeMatches, changes, splitPart))
        {
            return foreign != null ? new RunWriteScope(foreign, null, null, null) : null;
        }
        // A folder whose rules cannot be loaded counts as having no other rules, so no fixed
        // outputs are forbidden on that account.
        var otherFixed = OtherRulesFixedOutputs(
            _rulesReader.TryLoad(folder)?.Rules ?? Array.Empty<CompiledRule>(), activeMatches, folder);
        // A null here means the run writes freely, so control falls through to forbidding every
        // fixed output of the other rules.
        var only = ItemRunWriteOnly(activeMatches, changes, expectedOutputs, folder);
        if (only != null)
        {
            var items = ItemFiles(activeMatches, changes, splitPart) ?? Array.Empty<string>();
            // An item run forbids only those fixed outputs of other rules that derive from its own
            // items. Other rules' fixed outputs that are not derived from an item stay off the
            // forbidden list.
            var ownedElsewhere = DerivedNamesOwnedElsewhere(items, otherFixed, only);
            // With nothing owned elsewhere, foreign is passed on as it is, possibly null, so no
            // list is allocated.
            IReadOnlyList<string>? forbidden = ownedElsewhere.Count == 0
                ? foreign
                : [.. (foreign ?? Array.Empty<string>()), .. ownedElsewhere];
            return new RunWriteScope(forbidden, only, items, null);
        }
        // Null rather than an empty scope: nothing is forbidden and nothing is confined.
        if (otherFixed.Count == 0 && foreign == null)
        {
            return null;
        }
        // The two lists are concatenated without removing duplicates, so a name may appear twice.
        return new RunWriteScope([.. (foreign ?? Array.Empty<string>()), .. otherFixed], null, null, null);
    }

    /// <summary>
    /// The fixed outputs of other rules that are derived from one of the run's
    /// items and are not already among the names the run may write.
    /// </summary>
    internal static IReadOnlyList<string> DerivedNamesOwnedElsewhere(
        IReadOnlyList<string> items,
        IReadOnlyList<string> otherRulesFixedOutputs,
        IReadOnlyList<string> only)
    {
        // A name the run is allowed to write is never also forbidden to it; the comparison ignores
        // case, like the path lists it is built from.
        var own = new HashSet<string>(only, StringComparer.OrdinalIgnoreCase);
        return otherRulesFixedOutputs
            .Where(o => !own.Contains(o) && items.Any(i => ItemWriteScope.IsDerivedOutput(i, o)))
            .ToList();
    }

    /// <summary>
    /// <b>Whether the run writes as one output-bound item</b> — it was triggered by
    /// events, exactly one of them, there is at least one rule match, and the run
    /// is either split one rule per part (<paramref name="splitPart"/>) or a
    /// whole-folder run over exactly one item. A schedule, a manual run, an
    /// inbound, or an untemplated run never is one. A single event under a split
    /// part is an <b>item run</b> for that part <b>only</b> — its siblings in the
    /// folder are not this part's item.
    /// </summary>
    internal static bool IsItemRun(
        IReadOnlyList<TriggerRuleMatch> activeMatches,
        IReadOnlyList<FileChangeInfo> changes,
        bool splitPart)
        => activeMatches.Count > 0 && (splitPart || changes.Count == 1);

    /// <summary>The absolute paths of the changes that triggered an item-run.</summary>
    internal static IReadOnlyList<string>? ItemFiles(
        IReadOnlyList<TriggerRuleMatch> activeMatches,
        IReadOnlyList<FileChangeInfo> changes,
        bool splitPart)
    {
        // The same test WriteScopeFor uses, so items exist exactly when the run is an item run.
        if (!IsItemRun(activeMatches, changes, splitPart))
            return null;
        // Deleted changes are dropped, matched ignoring case, so an item run made only of
        // deletions yields an empty list rather than null. ItemRunWriteOnly keeps them.
        IReadOnlyList<string> items = changes
            .Where(c => !string.Equals(c.ChangeType, "Deleted", StringComparison.OrdinalIgnoreCase))
            .Select(c => Path.GetFullPath(c.Path))
            .ToList();
        return items;
    }

    /// <summary>
    /// <b>The write-restriction of an item-run</b>: the trigger
    /// items and the expected outputs, as full paths, or <c>null</c> when the run
    /// writes freely — no output is expected, or a rule has no output template.
    /// </summary>
    internal static IReadOnlyList<string>? ItemRunWriteOnly(
        IReadOnlyList<TriggerRuleMatch> activeMatches,
        IReadOnlyList<FileChangeInfo> changes,
        IReadOnlyList<ExpectedRuleOutput> expectedOutputs,
        string folder)
    {
        // No expected output, or a rule without an output template: the run
        // writes unrestricted.
        if (expectedOutputs.Count == 0
            || activeMatches.Any(static m => string.IsNullOrWhiteSpace(m.Rule.OutputTemplate)))
        {
            return null;
        }
        // Trigger paths and expected outputs are merged into one case-insensitive distinct list.
        // Example: folder /d, change /d/in.txt and output "out/in.md" give [/d/in.txt,
        // /d/out/in.md]. A rooted ResolvedPath overrides the folder in Path.Combine.
        IReadOnlyList<string> roots = changes
            .Select(c => Path.GetFullPath(c.Path))
            .Concat(expectedOutputs.Select(o => Path.GetFullPath(Path.Combine(folder, o.ResolvedPath))))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        return roots;
    }

    /// <summary>
    /// The fixed output names of the folder's <b>other</b> rules:
    /// each output template that carries no tokens, as a full path in the folder.
    /// </summary>
    internal static IReadOnlyList<string> OtherRulesFixedOutputs(
        IReadOnlyList<CompiledRule> folderRules,
        IReadOnlyList<TriggerRuleMatch> activeMatches,
        string folder)
    {
        // Rule ids are matched case-sensitively, but output paths are de-duplicated ignoring case.
        // A template with tokens names no single file ahead of a run, so it is left out.
        var mine = new HashSet<string>(activeMatches.Select(static m => m.Rule.Id), StringComparer.Ordinal);
        return folderRules
            .Where(r => !mine.Contains(r.Id)
                 && !string.IsNullOrWhiteSpace(r.OutputTemplate)
                 && !OutputTemplateTokens.Tokens(r.OutputTemplate).Any())
            .Select(r => Path.GetFullPath(Path.Combine(folder, r.OutputTemplate)))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Folds the offered hand-offs into a copy of the run's write-scope.
    /// The scope is returned unchanged when nothing is offered.
    /// </summary>
    internal static RunWriteScope WithHandOffs(RunWriteScope scope, HandOffOffers.Window offer)
    {
        // A missing offer or an empty target list leaves the scope untouched, and this holds even
        // when the scope is null.
        if (offer is null || offer.Targets is not { Count: > 0 } targets)
        {
            return scope;
        }
        // The scope may arrive null despite its type; a blank scope is created so the hand-offs
        // still have a carrier.
        scope ??= new RunWriteScope(null, null, null, null);
        // The with expression yields a copy, so the caller's scope keeps its own HandOffs.
        return scope with { HandOffs = targets.Select(static t => new RunHandOffTarget(t.Label, t.TargetFolder)).ToList() };
    }

    /// <summary>
    /// The summary a worked Filer posts for a batch of file changes: a header with
    /// the folder and the number of changes, one line per change for the first ten,
    /// and a count of the rest.
    /// </summary>
    private static string FormatFileChangeSummary(WorkingAgentEntry agent, List<FileChangeInfo> changes)
    {
        var folder = Path.GetFileName(agent.FolderPath) ?? agent.FolderPath;
        var lines = new List<string> { $"{folder} — {changes.Count} files changed" };
        foreach (var c in changes.Take(10))
        {
            var name = Path.GetFileName(c.Path);
            // This match is exact and case-sensitive, while ItemFiles ignores case for "Deleted".
            // Any other type, such as "Changed", shows as "~".
            var sigil = c.ChangeType switch { "Created" => "+", "Deleted" => "-", _ => "~" };
            lines.Add($"  {sigil} {name} ({c.ChangeType.ToLowerInvariant()})");
        }
        // Example: 13 changes give the header, ten lines and "... and 3 more".
        if (changes.Count > 10)
        {
            lines.Add($"  ... and {changes.Count - 10} more");
        }
        return string.Join("\n", lines);
    }

    /// <summary>
    /// Runs a Filer on a cron schedule.
    /// </summary>
    public Task<string> RunScheduleAsync(TriggerEnvelope.Schedule sched)
        => HandleScheduleAsync(sched.AgentId, sched.ScheduleName, sched.CronExpression, sched.Prompt);

    // ------------------------------------------------------------------
    // Private handlers — reached from HandleTriggerAsync and RunScheduleAsync.
    // ------------------------------------------------------------------

    /// <summary>
    /// Runs a Filer on a cron schedule. Builds the trigger context from
    /// `CompiledRules` rules, merges any agent-supplied prompt, and executes.
    /// </summary>
    /// <returns>
    /// The pre-run skip reason when the run did not start, otherwise the status
    /// that ended the run.
    /// </returns>
    private async Task<string> HandleScheduleAsync(
        string agentId, string scheduleName, string cronExpression, string? prompt = null)
    {
        var agent = await ResolveTriggerableAgentAsync(agentId);
        // The returned string is the run's status, so a skip is reported rather than thrown.
        if (agent == null) return "skipped:not_triggerable";

        // A prompted schedule is its own instruction; a prompt-less one needs the
        // agent's saved instructions and is skipped until they exist.

        if (string.IsNullOrWhiteSpace(prompt) && !await HasInstructionsForAutonomousRunAsync(agent))
        {
            LogNoInstructionsYet(agentId, agent.FolderPath, "schedule", 0, scheduleName);
            return "skipped:no_instructions";
        }

        // TriggeredAt is fixed once here, so the rule context and the expected output paths expand
        // templates against the same instant.
        var sched = new TriggerEnvelope.Schedule(agentId, DateTimeOffset.UtcNow, scheduleName, cronExpression, prompt);
        var resolution = ResolveRuleState(agent.FolderPath, sched);
        var partition = DelegationTargetResolver.Partition(agent.FolderPath, resolution.Matches);
        IReadOnlyList<string> hand;

        // Delegation-only rule match, no prompt: a scheduled hand-off fixes no Goal —
        // the rule names the Target Filer and what it asks (DOCS/05-delegation.md,
        // DOCS/architecture.md) — so it hands the hand-offs to the Targets and
        // writes nothing locally. (With a prompt, the merged prompt above is an
        // instruction for this Filer's own run, as for a file event.)
        if (string.IsNullOrWhiteSpace(prompt) && HandsOffOnly(partition.LocalMatches, partition))
        {
            // This path adds no execution record and makes no local run; the status comes only
            // from the hand-offs' stages.
            hand = await RouteDelegationsForNonFileAsync(
                agent, partition.DelegationEdges, DelegationChain.Root(agent),
                CancellationToken.None);
            return ScheduleRunStatusForHandOffs(hand);
        }
        // Without local matches the resolver's own context is used, so the prompt still carries
        // the rules as rendered.
        var ruleContext = partition.LocalMatches.Count > 0
            ? BuildRuleContextSection(partition.LocalMatches, _pluginCapabilityIndex, _templateExpander, sched.TriggeredAt)
            : resolution.Context;

        // Extract expected output paths from trigger templates.
        var expectedOutputs = ExtractExpectedOutputPaths(
            partition.LocalMatches, _templateExpander, sched.TriggeredAt, agent.FolderPath, _logger);

        // The record is stored before the prompt is built, so a failure while building leaves a
        // visible execution.
        var execution = new AgentExecutionEntry { AgentId = agentId, TriggerType = "schedule", ScheduleName = scheduleName };
        await _agentStore.AddExecutionAsync(execution);

        var prompt2 = await BuildSchedulePrompt(agent, scheduleName, ruleContext, prompt);
        await ExecuteAgentAsync(agent, execution, prompt2, DelegationChain.Empty, expectedOutputs,
            pinnedTools: RuleCapabilityTools.ForMatches(partition.LocalMatches, _pluginCapabilityIndex),
            runRole: AppBuildingRuns.RoleFor(partition.LocalMatches));

        // Hand off: the schedule's own Rule matches Delegation Targets —
        // the schedule has nothing to wait for, so each hand-off leaves at once.
        if (partition.DelegationEdges.Count > 0)
        {
            var chain = DelegationChain.Root(agent);
            // The hand-off results are discarded here; the status is the local run's alone.
            await RouteDelegationsForNonFileAsync(agent, partition.DelegationEdges, chain, CancellationToken.None);
        }
        return ScheduleRunStatus.For(execution.Status);
    }

    /// <summary>
    /// The status a schedule trigger run ends with, from its hand-offs' run
    /// stages, decided by the first stage that did not complete:
    /// never reported → unfulfilled; untriggerable → skipped; anything else →
    /// failed. All completed, or nothing handed off → completed.
    /// </summary>
    internal static string ScheduleRunStatusForHandOffs(IReadOnlyList<string> stages)
    {
        // The first stage that is not "completed" decides, so order matters. Example:
        // ["completed", "skipped", "unfulfilled"] gives "skipped:not_triggerable". An empty list
        // gives "completed". Stages are compared case-sensitively.
        foreach (var stage in stages)
        {
            if (stage == "unfulfilled")
                return "unfulfilled";
            if (stage == "skipped")
                return "skipped:not_triggerable";
            if (stage != "completed")
                return "failed";
        }
        return "completed";
    }

    /// <summary>
    /// Runs a Filer when a user asks it to from its own gear — "Run this Filer now",
    /// rendered as described by the Filer's own Rules.
    /// </summary>
    private Task HandleManualTriggerAsync(string agentId) => HandleManualTriggerAsync(agentId, DelegationChain.Empty);

    /// <summary>
    /// Runs a Filer asked to run by another Filer's hand-off: a targeted run,
    /// not an automatic one — it renders this Filer's own Rules (including any
    /// Delegation Rule) with no goal of its own, and its `chain` rides the
    /// standing ledger.
    /// </summary>
    private async Task HandleManualTriggerAsync(string agentId, DelegationChain chain)
    {
        var agent = await ResolveTriggerableAgentAsync(agentId);
        if (agent == null) return;

        var manual = new TriggerEnvelope.Manual(agentId, DateTimeOffset.UtcNow);
        var resolution = ResolveRuleState(agent.FolderPath, manual);
        // A delegated child skips partitioning, so every match is treated as local and there are
        // no edges to route on from it.
        var partition = chain.IsDelegatedChild
            ? new DelegationPartition()
            : DelegationTargetResolver.Partition(agent.FolderPath, resolution.Matches);
        var activeMatches = chain.IsDelegatedChild ? resolution.Matches : partition.LocalMatches;

        if (!HandsOffOnly(activeMatches, partition))
        {
            var ruleContext = activeMatches.Count > 0
                ? BuildRuleContextSection(activeMatches, _pluginCapabilityIndex, _templateExpander, manual.TriggeredAt)
                : resolution.Context;

            var expectedOutputs = ExtractExpectedOutputPaths(
                activeMatches, _templateExpander, manual.TriggeredAt, agent.FolderPath, _logger);

            var execution = new AgentExecutionEntry { AgentId = agentId, TriggerType = "manual" };
            await _agentStore.AddExecutionAsync(execution);

            var prompt = await BuildManualPrompt(agent, ruleContext);
            await ExecuteAgentAsync(agent, execution, prompt, chain, expectedOutputs,
                pinnedTools: RuleCapabilityTools.ForMatches(activeMatches, _pluginCapabilityIndex),
                runRole: AppBuildingRuns.RoleFor(activeMatches));
        }

        // Hand off: only a Filer's own manual run routes its hand-offs —
        // a delegated-in manual is the *receiving* end, and routing on from it is a
        // deliberate limitation of the first delegation slice.
        if (!chain.IsDelegatedChild && partition.DelegationEdges.Count > 0)
        {
            // The onward hand-off starts a fresh root chain rather than extending the incoming
            // one.
            var rootChain = DelegationChain.Root(agent);
            await RouteDelegationsForNonFileAsync(agent, partition.DelegationEdges, rootChain, CancellationToken.None);
        }
    }

    /// <summary>
    /// Runs a Filer when a plugin contact sends it a message — an IM line, an SMS —
    /// or a plugin provider emits a notification (inbound notifications and the two
    /// notification channels are one notification concept).
    /// The thread is a verbatim pinned prologue; rules are format-only context.
    /// </summary>
    private Task HandleInboundAsync(TriggerEnvelope.Inbound envelope)
        => HandleInboundAsync(envelope, DelegationChain.Empty);

    /// <summary>
    /// Inbound intake with a delegation chain: a delegated-in message
    /// routes on from its receiver only by the receiver's own Rules, and a target
    /// Filer that already handled the same message stamps a refusal rather
    /// than running.
    /// </summary>
    private async Task HandleInboundAsync(TriggerEnvelope.Inbound envelope, DelegationChain chain)
    {
        var agent = await ResolveTriggerableAgentAsync(envelope.AgentId);
        if (agent == null) return;

        // Duplicate suppression ("already processed → skip silently")
        // proper: a (source plugin, message id) pair already recorded in the agent
        // thread means this message was already handled (bridge echo, self-post) —
        // consult the ledger before doing anything else, including recording again.
        var alreadyProcessed = await IsInboundAlreadyProcessedAsync(
            agent.FolderPath, envelope.SourcePlugin, envelope.MessageId, _logger);
        // The check comes before the ledger write below, so a duplicate is never recorded a second
        // time.
        if (alreadyProcessed)
        {
            // Already handled: this Filer runs nothing, so every Filer onto
            // the folder reads the same "did not run" refusal.
            chain.Delegated?.NotStarted("The target folder had already handled this message.");
            LogInboundAlreadyProcessed(envelope.AgentId, envelope.SourcePlugin, envelope.MessageId);
            return;
        }

        // Match (view-independent) and render (one thread snapshot per pass)
        // the Filer's own Rules over this envelope — the ResolveRuleState seam.
        var resolution = ResolveRuleState(agent.FolderPath, envelope);
        var partition = chain.IsDelegatedChild
            ? new DelegationPartition()
            : DelegationTargetResolver.Partition(agent.FolderPath, resolution.Matches);
        var activeMatches = chain.IsDelegatedChild ? resolution.Matches : partition.LocalMatches;

        // Store the inbound exactly once, here, so every run below finds it already
        // in the thread — the prompt pins it, and a no-echo plugin (Telegram)
        // would otherwise render the operator's message only through that pin. The
        // single thread write the contract requires (DOCS/prompting.md);
        // the dispatcher no longer stores.
        await WriteInboundLedgerEntryAsync(
            envelope, chain, agent.Id,
            _modelIdentity?.Resolve(AppBuildingRuns.RoleFor(activeMatches)), agent.FolderPath, _logger, CancellationToken.None);

        // Delegation Rules are not in `activeMatches` — they hand off below from
        // their own view — so a Filer whose only matching Rules delegate runs no
        // local pass: no task skeleton over untouched disk, nothing written, the
        // hand-off instead (the file-change trigger's exact guard shape).
        if (!HandsOffOnly(activeMatches, partition))
        {
            // Carry to the prompt + invariants. Upstream provenance rides in the
            // envelope (SourcePlugin / SourceAddress), not in the thread.
            var ruleContext = activeMatches.Count > 0
                ? BuildRuleContextSection(activeMatches, _pluginCapabilityIndex, _templateExpander, envelope.TriggeredAt)
                : resolution.Context;

            // Iterate expected-output paths so inbound drops get the same
            // "expected output vs generic manifest/DONE" prompt clause as watcher runs.
            // DOCS/04-intake.md (gate 1): the handler's disk enumeration is
            // skipped — an inbound names a message, not a file.
            // --- Extract expected output paths from trigger templates.
            var expectedOutputs = ExtractExpectedOutputPaths(
                activeMatches, _templateExpander, envelope.TriggeredAt, agent.FolderPath, _logger);

            var execution = new AgentExecutionEntry
            {
                AgentId = envelope.AgentId,
                TriggerType = "inbound"
            };
            await _agentStore.AddExecutionAsync(execution);

            var prompt = await BuildInboundPrompt(agent, envelope, ruleContext);
            // The source plugin is passed as the reply plugin, so a reply goes back over the
            // channel the message came in on.
            await ExecuteAgentAsync(agent, execution, prompt, chain, expectedOutputs,
                pinnedTools: RuleCapabilityTools.ForMatches(activeMatches, _pluginCapabilityIndex),
                replyPlugin: envelope.SourcePlugin,
                runRole: AppBuildingRuns.RoleFor(activeMatches));
        }

        // Hand off: the message's run also matches this Filer's own
        // Delegation Rules — the same match, the same send, the same ledger;
        // routing on from a delegated-in message needs its receiver's own Rules
        // (depth 1 always adds).
        if (!chain.IsDelegatedChild && partition.DelegationEdges.Count > 0)
        {
            var rootChain = DelegationChain.Root(agent);
            // Unlike the schedule and manual paths, the envelope travels with the hand-off.
            await RouteInboundDelegationsAsync(agent, envelope, partition.DelegationEdges, rootChain,
                CancellationToken.None);
        }
    }

    /// <summary>
    /// Entry point for plugin-delivered triggers: dispatches each envelope
    /// variant to its handler.
    /// </summary>
    public Task HandleTriggerAsync(TriggerEnvelope envelope)
    {
        // The method is not async, so an unknown variant throws at the call itself rather than
        // inside a returned task.
        return envelope switch
        {
            TriggerEnvelope.FileEvent f => HandleFileChangesAsync(f.AgentId, f.Changes.ToList()),
            TriggerEnvelope.Schedule s => HandleScheduleAsync(s.AgentId, s.ScheduleName, s.CronExpression, s.Prompt),
            TriggerEnvelope.Manual m => HandleManualTriggerAsync(m.AgentId),
            TriggerEnvelope.Inbound i => HandleInboundAsync(i),
            _ => throw new ArgumentOutOfRangeException(nameof(envelope), "Unknown trigger envelope variant: " + envelope.GetType().Name)
        };
    }

    /// <summary>
    /// Executes the agent run and records the outcome.
    /// </summary>
    /// <param name="agent">The agent to run.</param>
    /// <param name="execution">The running execution record.</param>
    /// <param name="prompt">The prompt pair.</param>
    /// <param name="chain">The delegation chain of an agent-delegated run
    /// (<see cref="DelegationChain.Empty"/> for a native trigger) — its counters
    /// override the agent's own standing ceilings for this run (DOCS/05-delegation.md).</param>
    /// <param name="pinnedTools">The rules' declared capability tools to have
    /// on hand from the start — merged over the agent's own pinned set for this run.</param>
    /// <returns>The receipt-first batches the run reported complete — empty
    /// when the run resolves to no terminal status (timeout, gate wait, skip) or
    /// none completed; the delegated-run callers ignore it.</returns>
    private async Task<IReadOnlyList<string>> ExecuteAgentAsync(
        WorkingAgentEntry agent,
        AgentExecutionEntry execution,
        RunPrompt prompt,
        DelegationChain chain,
        IReadOnlyList<ExpectedRuleOutput>? expectedOutputs = null,
        Func<IReadOnlyList<string>, Task>? onCompleted = null,
        IReadOnlyList<string>? pinnedTools = null,
        string? replyPlugin = null,
        RunWriteScope? writeScope = null,
        IReadOnlyList<string>? itemFiles = null,
        DalraDex.Rag.Services.ModelRole runRole = default,
        bool picksHandOffsOnly = false)
    {
        // A delegated-in run gets its own chain block (id, depth, origin) in what
        // it reads — the standing ledger's entry for it carries the id too.
        if (chain.Delegated is { } task)
        {
            // The delegated task is marked started before the gate is entered, so it reads as
            // started even when the gate later times out or the agent is removed.
            task.Started(execution);
            // Trailing whitespace is trimmed so that exactly one blank line separates the request
            // from the chain block.
            prompt = prompt with { Request = prompt.Request.TrimEnd() + Environment.NewLine + Environment.NewLine + task.PromptBlock() };
        }

        // A worked Filer is reachable again (DOCS/05-delegation.md) — cancel
        // any pending notify-timeout marker for this agent.
        if (_pendingNotifyTimeouts.TryRemove(agent.Id, out var pendingCts))
        {
            // TryRemove hands the source to one caller only, so it is cancelled and disposed
            // exactly once. It is cancelled before being disposed.
            pendingCts.Cancel();
            pendingCts.Dispose();
        }

        // At most one run per agent (CONCURRENCY.md): two runs of one agent in the
        // same folder mostly collide on their own output names already, but the
        // claim protocol shares one claimed file name across agents by design, and
        // a collided spawn throws — which read as a filer_trigger failure for a
        // pickup that had been sitting untouched.
        var gateEntry = await RunGate.EnterAsync(agent.Id, Clocks.Ceiling);
        switch (gateEntry)
        {
            case AgentRunGate.GateEntry.TimedOut:
                // A timeout never started the run, so it is closed as Failed here with no retry.
                execution.Status = AgentExecutionStatus.Failed;
                execution.CompletedAt = DateTimeOffset.UtcNow;
                execution.ActionsTaken =
                    $"[timeout] Waited {RunOutcomeMessages.Span(Clocks.Ceiling)} for the previous run of this agent"
                    + " to finish.";
                await _agentStore.UpdateExecutionAsync(execution);
                return Array.Empty<string>();

            // Removed while queued: no run to end any way at all.
            case AgentRunGate.GateEntry.Removed:
                // The narration cannot say "stopped by you" — nothing stopped it
                execution.Status = AgentExecutionStatus.Cancelled;
                execution.CompletedAt = DateTimeOffset.UtcNow;
                execution.ActionsTaken = "This Filer was removed before the run could start.";
                await _agentStore.UpdateExecutionAsync(execution);
                return Array.Empty<string>();
        }

        try
        {
            // Null options become empty lists, so the retry loop never sees null.
            return await ExecuteWithRetryAsync(agent, execution, prompt, chain, expectedOutputs ?? Array.Empty<ExpectedRuleOutput>(),
                onCompleted, pinnedTools ?? Array.Empty<string>(), replyPlugin, writeScope, itemFiles, runRole, picksHandOffsOnly);
        }
        finally
        {
            // The gate is released even when the run throws; otherwise every later run of this
            // agent would wait out the ceiling.
            RunGate.Exit(agent.Id);
        }
    }
}
