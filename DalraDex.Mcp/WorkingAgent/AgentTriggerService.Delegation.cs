using DalraDex.Mcp.WorkingAgent.CompiledRules;
using DalraDex.Mcp.WorkingAgent.Delegation;
using DalraDex.Mcp.WorkingAgent.Pipeline;
using DalraDex.Mcp.WorkingAgent.SelfHealing;
using DalraDex.Rag.Services;
using Microsoft.Extensions.Logging;

namespace DalraDex.Mcp.WorkingAgent;

public sealed partial class AgentTriggerService : ITriggerEnvelopeHandler, IAgentEventPublisher
{
    /// <summary>
    /// Hands the delegating folder's matched edges to their target folders, each one a fresh
    /// <see cref="DelegatedTask"/> dispatched to that target folder's own Filer, and returns the
    /// per-edge outcome stages, one each.
    ///
    /// A target is skipped, never silently absorbed, when the chain would grow past its depth
    /// ceiling, when it already appears earlier in the chain, or when it is missing, paused, or
    /// inactive. Every outcome is recorded in both the parent's and the child's ledger.
    /// Fulfillment is the child execution's own status.
    /// </summary>
    private async Task<IReadOnlyList<string>> RouteEdgesAsync(
        WorkingAgentEntry parent, IReadOnlyList<DelegationEdge> edges, DelegationChain chain,
        Func<DelegationEdge, WorkingAgentEntry, HopPlan> plan, CancellationToken ct)
    {
        var stages = new List<string>(edges.Count);
        foreach (var edge in edges)
        {
            // One resolution per edge — the hop and the ledger writes all use it.
            var model = _modelIdentity?.Resolve(ModelRole.Foundation);
            var (child, failedReason) = await ResolveDelegationTargetAsync(parent, edge, chain, ct);
            // Depth, cycle and missing-target skips return no child, so the parent row names no
            // child id. Paused or inactive targets return the child, so their id is still
            // recorded.
            if (child is null || failedReason is not null)
            {
                await WriteParentDelegationLedgerAsync(parent, edge, "skipped",
                    child?.Id, childExecutionId: null, reason: failedReason, _logger, model, ct: ct);
                stages.Add("skipped");
                continue;
            }

            HopPlan hop;
            try
            {
                hop = plan(edge, child);
            }
            catch (Exception ex)
            {
                LogDelegationDispatchFailed(ex, parent.Id, child.Id);
                // A throwing plan becomes a plan with no Dispatch. That sends it down the "failed"
                // branch below, so one bad edge never aborts the remaining edges.
                hop = new HopPlan(Array.Empty<string>(), null, "The hand-off could not be prepared.");
            }
            // A plan without Dispatch is recorded as failed in the parent ledger only. The child
            // ledger is untouched because nothing was handed over.
            if (hop.Dispatch is null)
            {
                await WriteParentDelegationLedgerAsync(parent, edge, "failed",
                    child.Id, childExecutionId: null, reason: hop.FailedReason, _logger, model, ct: ct);
                stages.Add("failed");
                continue;
            }

            var task = new DelegatedTask(parent.Id, parent.FolderPath,
                edge.Match.Rule.Id, edge.Match.Rule.Task, hop.Items);
            // The task travels inside the advanced chain, so the hop can reach it. The checks
            // below read task.RunStarted and task.ChildExecution to see what the child did.
            var advanced = chain.Advance(child) with { Delegated = task };
            LogDelegationDispatching(parent.Id, child.Id, edge.Match.Rule.Id);

            // Written before dispatch, so the child's ledger names its parent even when dispatch
            // throws and the run never starts.
            await WriteChildDelegationLedgerAsync(parent, child, edge, advanced,
                "accepted", _logger, model, ct);

            string stage;
            string? reason;
            try
            {
                var dispatch = hop.Dispatch(advanced);
                // The child's own execution record lands on `task` BEFORE the hop call returns,
                // so the parent's record can name it. When the run never starts the hop call
                // itself completes and this await releases with the task still unstarted; the
                // outcome below then records that instead of stalling the edge.
                await Task.WhenAny(task.RunStarted, dispatch);
                // The Result read cannot block, because it is reached only when RunStarted
                // completed successfully. If dispatch finished first and the run never started, no
                // "dispatched" row is written and the edge goes straight to its settled outcome.
                if (task.RunStarted.IsCompletedSuccessfully)
                    await WriteParentDelegationLedgerAsync(parent, edge, "dispatched",
                        child.Id, task.RunStarted.Result.Id, reason: null, _logger, model, task.HandOffId, ct);
                // Awaited even after RunStarted fired, so the edge settles only once the child's
                // run has ended. A fault from the hop surfaces here and lands in the catch below.
                await dispatch;
                (stage, reason) = DelegationOutcome(task);
            }
            catch (Exception ex)
            {
                LogDelegationDispatchFailed(ex, parent.Id, child.Id);
                stage = "failed";
                reason = "The hand-off could not be dispatched.";
            }

            // The child's own ledger now carries the settled outcome, so the run's parentage and
            // its end are both readable from the child's database.
            await WriteChildDelegationLedgerAsync(parent, child, edge, advanced, stage, _logger, model, ct);
            // The parent ledger can hold two rows for one edge: "dispatched" when the run started,
            // then this settled stage. The child execution id is null when no execution row was
            // attached to the task.
            await WriteParentDelegationLedgerAsync(parent, edge, stage,
                child.Id, task.ChildExecution?.Id, reason, _logger, model, task.HandOffId, ct);
            stages.Add(stage);
        }

        // One stage per edge, in the same order as the edges.
        return stages;
    }

    /// <summary>
    /// Everything the hop needs to know about its target that can be decided without running it.
    /// </summary>
    private async Task<(WorkingAgentEntry? Agent, string? FailedReason)> ResolveDelegationTargetAsync(
        WorkingAgentEntry parent, DelegationEdge edge, DelegationChain chain, CancellationToken ct)
    {
        // Depth and cycle are checked before the store lookup, so neither costs a database read.
        if (WouldExceedDepthCeiling(chain))
        {
            LogDelegationDepthExceeded(parent.Id, edge.ResolvedTargetFolder, chain.Depth + 1);
            return (null, $"The hand-off chain is already {5} folders deep.");
        }

        if (chain.ContainsTarget(edge.ResolvedTargetFolder))
        {
            LogDelegationCycle(parent.Id, edge.ResolvedTargetFolder);
            return (null, "The target folder already handled this hand-off earlier in the chain.");
        }

        var child = await _agentStore.GetAgentByPathAsync(edge.ResolvedTargetFolder, ct);
        if (child is null)
        {
            LogDelegationTargetMissing(parent.Id, edge.ResolvedTargetFolder);
            return (null, "The target folder is not a Filer folder yet.");
        }

        // The child is returned alongside the reason, so the skip row can still name the target's
        // agent id.
        if (child.Status != WorkingAgentStatus.Active)
        {
            LogDelegationTargetInactive(parent.Id, child.Id);
            var reason = child.Status == WorkingAgentStatus.Paused
                ? "The target folder's Filer is paused."
                : "The target folder's Filer is not active.";
            return (child, reason);
        }

        return (child, null);
    }

    /// <summary>
    /// No execution row maps to "skipped", Completed to "completed", and Unfulfilled to
    /// "unfulfilled". Any other status, including a still-running one, maps to "failed", with the
    /// taken actions as the reason.
    /// </summary>
    internal static (string Stage, string? Reason) DelegationOutcome(DelegatedTask task)
    {
        // A confirmed execution row leads, so the stage reports whether the child's own
        // screen judged the hand-off fulfilled; without one the child never started a run.
        return task.ChildExecution?.Status switch
        {
            null => ("skipped", task.NotStartedReason ?? "The target folder did not start a run for this hand-off."),
            AgentExecutionStatus.Completed => ("completed", null),
            // The child's own screen decided the hand-off went unmet:
            // the taken actions describe what exposed the gap.
            AgentExecutionStatus.Unfulfilled => ("unfulfilled", task.ChildExecution!.ActionsTaken),
            _ => ("failed", task.ChildExecution!.ActionsTaken)
        };
    }

    /// <summary>
    /// Records a hand-off outcome into the PARENT's own ledger, so the orchestration record is
    /// complete from either side: <paramref name="childAgentId"/> and
    /// <paramref name="childExecutionId"/> are present where the child's execution row exists.
    /// </summary>
    internal static async Task WriteParentDelegationLedgerAsync(
        WorkingAgentEntry parent, DelegationEdge edge, string stage,
        string? childAgentId, string? childExecutionId, string? reason,
        ILogger logger, ModelIdentity? model = null, string? handOffId = null, CancellationToken ct = default) =>
        await WriteDelegationParentLedgerEntryAsync(parent, edge, stage,
            childAgentId, childExecutionId, handOffId, reason, model, logger, ct);

    [LoggerMessage(Level = LogLevel.Warning,
        Message = "HD-177: parent delegation ledger write failed (parent={ParentId} → target={TargetFolder})")]
    private static partial void LogParentDelegationLedgerFailed(ILogger logger, Exception ex, string parentId, string targetFolder);

    /// <summary>
    /// Records in the child's own ledger what brought its work in: which folder handed it over,
    /// under which rule, and at which stage of the hand-off.
    /// </summary>
    internal static async Task WriteChildDelegationLedgerAsync(
        WorkingAgentEntry parent, WorkingAgentEntry child, DelegationEdge edge,
        DelegationChain advanced, string stage, ILogger logger, ModelIdentity? model = null,
        CancellationToken ct = default) =>
        await WriteDelegationChildLedgerEntryAsync(parent, edge, advanced, child, model, stage, logger, ct);

    [LoggerMessage(Level = LogLevel.Warning,
        Message = "HD-6: child delegation ledger write failed (parent={ParentId} → child={ChildId})")]
    private static partial void LogChildDelegationLedgerFailed(ILogger logger, Exception ex, string parentId, string childId);

    /// <summary>
    /// Reads, per file, which regular-rule dispatches are still unprocessed, WITHOUT writing the
    /// ledger. The dedup write — the ledger entry that marks a file processed so the rule stops
    /// re-firing on it — is committed only after dispatch, so a file whose run later fails is not
    /// silently wedged.
    ///
    /// Returns a <see cref="DispatchPlan"/>:
    ///   - <c>RuleHashes</c>: <c>ruleId → first runnable hash</c>.
    ///   - <c>FileHashes</c>: <c>(ruleId, path) → hash</c>.
    ///   - <c>HasRunnable</c>: true when at least one dispatch needs to actually run now.
    /// </summary>
    internal static async Task<DispatchPlan> ComputeDispatchHashesAsync(
        string folderPath, IReadOnlyList<TriggerRuleMatch> matches,
        ILogger? logger = null, CancellationToken ct = default)
    {
        var plan = new DispatchPlan();
        // An empty match list yields a plan with nothing runnable and no hashes.
        if (matches.Count == 0)
        {
            plan.HasRunnable = false;
            return plan;
        }

        foreach (var match in matches)
        {
            // A whole-folder match is always runnable and never deduplicated, because there is no
            // file content to key on.
            if (match.MatchedPath is null)
            {
                // Whole-folder dispatch: nothing per file to hash.
                plan.HasRunnable = true;
                continue;
            }

            foreach (var file in match.PerFile)
            {
                // Matched paths use '/' and are converted to the platform separator before
                // hashing.
                var fullPath = Path.Combine(folderPath,
                    file.MatchedPath!.Replace('/', Path.DirectorySeparatorChar));
                var hash = await TriggerDeduplicator.ComputeFileHashAsync(fullPath, ct);
                // A file that yields no hash still runs, but it gets no RuleHashes or FileHashes
                // entry, so nothing later marks it processed and it can run again.
                if (hash is null)
                {
                    plan.HasRunnable = true;
                    continue;
                }

                // Already-processed content is skipped and does not by itself make the plan
                // runnable.
                if (await TriggerDeduplicator.IsAlreadyProcessedAsync(folderPath, match.Rule.Id, hash, null, ct))
                {
                    if (logger is not null)
                        LogRuleAlreadyProcessedStatic(logger, match.Rule.Id, hash);
                    continue;
                }

                // TryAdd keeps the first hash per rule. Example: rule r matching a.txt (h1) then
                // b.txt (h2) gives RuleHashes[r] = h1, while FileHashes holds both (r, a.txt) → h1
                // and (r, b.txt) → h2.
                plan.RuleHashes.TryAdd(match.Rule.Id, hash);
                plan.FileHashes[(match.Rule.Id, file.MatchedPath!)] = hash;
                plan.HasRunnable = true;
            }
        }

        return plan;
    }

    [LoggerMessage(Level = LogLevel.Debug,
        Message = "RP-5: rule {RuleId} already processed content {Hash} — skip (static)")]
    private static partial void LogRuleAlreadyProcessedStatic(ILogger logger, string ruleId, string hash);

    internal static async Task<IReadOnlyList<string>> RecordEarnedRuleRowsAsync(
        string folderPath, string agentId, string executionId,
        IReadOnlyList<TriggerRuleMatch> matches,
        IReadOnlyDictionary<string, string> ruleHashes,
        IReadOnlyList<ExpectedRuleOutput> expectedOutputs,
        IReadOnlyList<string> writtenPaths,
        ILogger? logger = null, DelegationChain? chain = null, ModelIdentity? model = null,
        IReadOnlyDictionary<(string RuleId, string MatchedPath), string>? fileHashes = null,
        CancellationToken ct = default)
    {
        // Only the hashes returned here are written. Rules listed in `incomplete` get no dedup
        // row, so the same content triggers them again.
        var withheld = RuleHashesToRecord(AgentExecutionStatus.Completed, ruleHashes,
            expectedOutputs, writtenPaths, out var incomplete);
        if (incomplete.Count > 0 && logger is not null)
            LogDispatchLedgerWithheldStatic(logger, agentId, executionId, incomplete);

        await WriteDispatchLedgerEntriesAsync(folderPath, agentId,
            matches, withheld, logger, chain, model, fileHashes, ct);
        return incomplete;
    }

    [LoggerMessage(Level = LogLevel.Information,
        Message = "RP-5: dedup row withheld for rule(s) [{Rules}] — agent {AgentId} execution {ExecutionId} ended Completed without writing every output the rule declares; the same content will run again if it is dropped again")]
    private static partial void LogDispatchLedgerWithheldStatic(ILogger logger, string agentId, string executionId, IReadOnlyList<string> rules);

    /// <summary>
    /// A null fileHashes is replaced by an empty dictionary, so the writer never receives null.
    /// </summary>
    internal static async Task WriteDispatchLedgerEntriesAsync(
        string folderPath, string agentId, IReadOnlyList<TriggerRuleMatch> matches,
        Dictionary<string, string> ruleHashes, ILogger? logger = null,
        DelegationChain? chain = null, ModelIdentity? model = null,
        IReadOnlyDictionary<(string RuleId, string MatchedPath), string>? fileHashes = null,
        CancellationToken ct = default)
        => await WriteFileLedgerEntriesAsync(matches, ruleHashes,
            fileHashes ?? new Dictionary<(string, string), string>(), chain, agentId, model, folderPath, logger, ct);

    [LoggerMessage(Level = LogLevel.Warning,
        Message = "RP-5: dispatch ledger write failed for agent {AgentId} (static)")]
    private static partial void LogLedgerWriteFailedStatic(ILogger logger, Exception ex, string agentId);

    /// <summary>
    /// Inbound kin of <see cref="ComputeDispatchHashesAsync"/>'s dedup read: has this agent's ledger
    /// already recorded processing this exact upstream message? The key is the (source_plugin,
    /// message-id) pair; a retried delivery of the same message carries both and must not run as
    /// fresh work.
    /// </summary>
    /// <returns>False for a missing key or on open failure, falling open to process —
    /// a re-run is wasteful but a dropped trigger is silent.</returns>
    internal static async Task<bool> IsInboundAlreadyProcessedAsync(
        string folderPath, string sourcePlugin, string? messageId,
        ILogger? logger = null, CancellationToken ct = default)
    {
        // A blank message id or plugin cannot be keyed, so the message is processed as fresh work.
        if (string.IsNullOrWhiteSpace(messageId) || string.IsNullOrWhiteSpace(sourcePlugin))
            return false;

        try
        {
            // The ledger is opened per probe and disposed in the finally, even when the query
            // throws. A failure to open is caught below and also falls open.
            var ledger = new SqlitePipelineLedger(folderPath);
            try
            {
                return await ledger.HasProcessedInboundAsync(sourcePlugin, messageId, ct);
            }
            finally
            {
                await ledger.DisposeAsync();
            }
        }
        catch (Exception ex)
        {
            if (logger is not null)
                LogInboundDedupProbeFailedStatic(logger, ex, sourcePlugin, messageId);
            return false;
        }
    }

    [LoggerMessage(Level = LogLevel.Warning,
        Message = "T12: inbound dedup probe failed (plugin={SourcePlugin}, messageId={MessageId}) — falling open")]
    private static partial void LogInboundDedupProbeFailedStatic(ILogger logger, Exception ex, string sourcePlugin, string messageId);

    [LoggerMessage(Level = LogLevel.Information,
        Message = "HD-165: agent {AgentId} - {Count} of its own chained write(s) matched no rule outside their lineage; not a trigger")]
    private partial void LogChainedOwnWritesUnfed(string agentId, int count);

    [LoggerMessage(Level = LogLevel.Information,
        Message = "T12: inbound message already processed (agent={AgentId}, plugin={SourcePlugin}, messageId={MessageId}) — skip")]
    private partial void LogInboundAlreadyProcessed(string agentId, string sourcePlugin, string messageId);

    private async Task HandleNotifyFirstTimeoutAsync(WorkingAgentEntry agent, List<FileChangeInfo> changes,
        DelegationChain chain, int timeoutMs, string timeoutAction, CancellationToken timeoutCt)
    {
        try
        {
            await Task.Delay(timeoutMs, timeoutCt);
        }
        catch (OperationCanceledException)
        {
            // The pending entry is removed both on cancellation and on expiry, so the agent never
            // keeps a stale timeout registered.
            _pendingNotifyTimeouts.TryRemove(agent.Id, out _);
            return; // File changed again or user confirmed — reset
        }

        _pendingNotifyTimeouts.TryRemove(agent.Id, out _);

        // Exact, case-sensitive comparison; any other action value only logs.
        if (timeoutAction == "auto-execute")
        {
            // If nothing has taught this agent what to do yet, the timeout does not grant it a
            // run. Nothing is recorded in the ledger, so if instructions land later and the
            // files still match, the next trigger processes them normally.
            if (!await HasInstructionsForAutonomousRunAsync(agent))
            {
                LogNoInstructionsYet(agent.Id, agent.FolderPath, "notify-first timeout",
                    changes.Count, scheduleName: "none");
                return;
            }

            LogNotifyFirstTimeoutAutoExecute(agent.Id);
            var resolution = ResolveRuleState(agent.FolderPath,
                new TriggerEnvelope.FileEvent(agent.Id, DateTimeOffset.UtcNow, changes));
            // A delegated child keeps the batch whole; any other folder splits it per item.
            var parts = !chain.IsDelegatedChild ? SplitPerItem(resolution.Matches, changes, agent.FolderPath) : null;
            if (parts is not null)
                LogPerItemSplit(agent.Id, changes.Count, parts.Count);
            // The owned list is index-aligned with parts, which is why ForeignTo receives the same
            // index i.
            var owned = parts?.Select(part =>
                OwnedPaths(agent.FolderPath, agent.Id, part, DateTimeOffset.UtcNow, chain)).ToList();
            // Unsplit, the whole batch runs once with no foreign paths.
            var all = parts ?? [changes];
            // Batches run one after another, each awaited before the next starts.
            for (var i = 0; i < all.Count; i++)
            {
                await RunNotifyFirstTimeoutAsync(agent, all[i], chain, owned is null ? null : ForeignTo(owned, i),
                    itemRun: parts is not null);
            }
        }
        else
        {
            LogNotifyFirstTimeoutIgnored(agent.Id);
        }
    }

    /// <summary>
    /// One firing of the notify-first timeout, for one batch of changes. Split out of
    /// <see cref="HandleNotifyFirstTimeoutAsync"/> so a per-item batch re-resolves the rule
    /// set the way a fresh event for that item would, rather than reasoning about all of them at once.
    /// </summary>
    private async Task RunNotifyFirstTimeoutAsync(WorkingAgentEntry agent, List<FileChangeInfo> changes,
        DelegationChain chain, IReadOnlyList<string>? foreignPaths, bool itemRun)
    {
        var fileEnvelope = new TriggerEnvelope.FileEvent(agent.Id, DateTimeOffset.UtcNow, changes);
        var resolution = ResolveRuleState(agent.FolderPath, fileEnvelope);

        // No turn for an unmatched event in a REGULAR folder; in a delegated one it is decided
        // by whole folder below.
        if (StartsNoTurnForUnmatchedEvent(resolution.CompiledRuleCount, resolution.Matches.Count, chain.IsDelegatedChild))
        {
            // Reads the first change, so the batch must not be empty.
            LogNoRuleMatchedFileEvent(agent.Id, changes.Count,
                resolution.CompiledRuleCount,
                changes[0].ChangeType, changes[0].Path);
            return;
        }

        // A destination folder runs its own rules only; delegation lines route the file onward.
        // A delegated child does not re-partition.
        var partition = !chain.IsDelegatedChild
            ? DelegationTargetResolver.Partition(agent.FolderPath, resolution.Matches)
            : new DelegationPartition();
        // A delegated child's partition is empty, so all of its matches are run locally.
        var localMatches = chain.IsDelegatedChild ? resolution.Matches : partition.LocalMatches;

        // A hand-off-only batch runs no local turn.
        if (!HandsOffOnly(localMatches, partition))
        {
            // When no local rule matched but the batch is not hand-off-only, the resolution's own
            // context is used instead.
            var ruleContext = localMatches.Count > 0
                ? BuildRuleContextSection(localMatches, _pluginCapabilityIndex, _templateExpander, fileEnvelope.TriggeredAt)
                : resolution.Context;

            var expectedOutputs = ExtractExpectedOutputPaths(localMatches, _templateExpander,
                fileEnvelope.TriggeredAt, agent.FolderPath, _logger);

            var execution = new AgentExecutionEntry
            {
                AgentId = agent.Id,
                TriggerType = "file_change",
                TriggerFiles = string.Join("\n", changes.Select(c => $"{c.ChangeType}: {c.Path}"))
            };
            // The execution row is stored before the prompt is built, with no cancellation, so the
            // run has a record even if later steps fail.
            await _agentStore.AddExecutionAsync(execution, CancellationToken.None);

            var prompt = await BuildFileChangePrompt(agent, changes, ruleContext);

            await ExecuteAgentAsync(
                agent, execution, prompt, WithRuleLineage(chain, agent.Id, agent.FolderPath, localMatches, changes, fileEnvelope.TriggeredAt),
                expectedOutputs,
                pinnedTools: RuleCapabilityTools.ForMatches(localMatches, _pluginCapabilityIndex),
                runRole: AppBuildingRuns.RoleFor(localMatches),
                // A notify-first/idle run sees the same matches the file-watcher path scoped — its
                // prompt lists those files, so the scope must be the same files.
                writeScope: WriteScopeFor(agent.FolderPath, localMatches, changes, expectedOutputs, itemRun, foreignPaths),
                itemFiles: ItemFiles(localMatches, changes, itemRun));
        }

        // The timeout path runs the same pipeline as the ordinary file-event path — the
        // destination folder's own rules above, then the delegating folder's matched lines once
        // the destination run has finished.
        if (!chain.IsDelegatedChild && partition.DelegationEdges.Count > 0)
        {
            // The idle/timeout path feeds the lineage exactly as the file-event path does —
            // this folder as the root of a fresh chain.
            var routeChain = chain.Depth == 0
                ? DelegationChain.Root(agent)
                : chain.SeedSelf(agent);
            // Routing starts only after the local run above has been awaited, and it ignores
            // cancellation.
            await RouteDelegationsAsync(agent, changes, partition.DelegationEdges, routeChain, CancellationToken.None);
        }
    }

    private IReadOnlyList<string> OwnedPaths(string folder, string agentId,
        List<FileChangeInfo> part, DateTimeOffset firedAt, DelegationChain chain)
    {
        // The agent claims the changed paths plus the outputs its rule lineage may produce.
        var resolution = ResolveRuleState(folder, new TriggerEnvelope.FileEvent(agentId, firedAt, part),
            chain.IsDelegatedChild, (rule, change) => RuleLineage.MayFire(agentId, rule, change));
        var expected = ExtractExpectedOutputPaths(resolution.Matches, _templateExpander, firedAt, folder, _logger)
            .Select(o => Path.GetFullPath(Path.Combine(folder, o.ResolvedPath)));
        var paths = new List<string>();
        paths.AddRange(part.Select(c => Path.GetFullPath(c.Path)));
        paths.AddRange(expected);
        return new ForeignFirstOrder<string>(paths);
    }
}
