using System.Collections;
using System.Collections.Concurrent;
using System.Text;
using DalraDex.Mcp.Channels;
using DalraDex.Mcp.Errors;
using DalraDex.Mcp.Notifications;
using DalraDex.Mcp.Plugins;
using DalraDex.Mcp.Sessions;
using DalraDex.Mcp.Telemetry;
using DalraDex.Mcp.WorkingAgent.AgentTree;
using DalraDex.Mcp.WorkingAgent.CompiledRules;
using DalraDex.Mcp.WorkingAgent.Delegation;
using DalraDex.Mcp.WorkingAgent.Pipeline;
using DalraDex.Mcp.WorkingAgent.Templates;
using MelnoTro.Host.Protocol;
using Microsoft.Extensions.Logging;

namespace DalraDex.Mcp.WorkingAgent;

/// <summary>
/// The service's dependencies and the file-event path: what the other pieces of this
/// class call and no piece holds.
/// </summary>
public sealed partial class AgentTriggerService : ITriggerEnvelopeHandler, SelfHealing.IAgentEventPublisher
{
    /// <summary>Longest run text kept on an execution row.</summary>
    internal const int MaxResultLength = 4000;

    /// <summary>Above this many changes a file-change prompt lists no photo facts.</summary>
    internal const int MaxPhotoFactsPerPrompt = 10;

    /// <summary>Longest sender or subject line an inbound prompt carries.</summary>
    internal const int InboundHeaderMaxLength = 200;

    internal const string ExternalUnansweredWarning =
        "This run wanted to send something outside this computer and asked you first, but no one answered in time, so it was not sent.";

    internal const string StepLimitAfterOutputsWarning =
        "Every file this folder's instructions ask for was written, but the run reached its step limit before it could finish its reply.";

    internal const string LoopStopAfterOutputsWarning =
        "Every file this folder's instructions ask for was written, but the run was stopped for repeating a step before it could finish its reply.";

    private readonly ILogger<AgentTriggerService> _logger;
    private readonly WorkingAgentStore _agentStore;
    private readonly AgentModelIdentity? _modelIdentity;
    private readonly PluginCapabilityIndex _pluginCapabilityIndex;
    private readonly IOutputTemplateExpander _templateExpander;
    private readonly CompiledRulesReader _rulesReader;
    private readonly IPluginHookNotifier _pluginHooks;
    private readonly AgentProcessManager _manager;
    private readonly ChannelResolver _contextStore;
    private readonly WorkingAgentSettingsLoader _settingsLoader;
    private readonly HandOffOffers _handOffOffers;
    private readonly TriggerDeduplicator _deduplicator;
    private readonly ApprovalLoadMeter? _agentTraceWriter;
    private readonly IRemoteCrashSink? _remoteHost;
    private readonly FatigueManager? _fatigue;

    // Activity of a run that its event stream does not show. Nothing in this host reports any,
    // so both stay null and the run's deadline goes by its own events.
    private readonly ISessionActivity? _transitionGate = null;
    private readonly ISessionActivity? _queueMutations = null;

    private readonly AgentEventBus _eventBus = new();
    private readonly InFlightExecutionRegistry _inFlight = new();
    /// <summary>
    /// Keys are compared ordinally, so ids that differ only in case are kept apart.
    /// </summary>
    private readonly ConcurrentDictionary<string, PendingHitlEntry> _pendingHitlRequests = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _pendingNotifyTimeouts = new(StringComparer.Ordinal);

    private AgentRunGate RunGate { get; }

    private RunClocks Clocks { get; } = new(ExecutionIdleTimeout, ExecutionCeiling, TimeSpan.FromSeconds(1));

    public AgentTriggerService(
        ILogger<AgentTriggerService> logger,
        WorkingAgentStore agentStore,
        PluginCapabilityIndex pluginCapabilityIndex,
        IOutputTemplateExpander templateExpander,
        CompiledRulesReader rulesReader,
        IPluginHookNotifier pluginHooks,
        AgentProcessManager manager,
        ChannelResolver contextStore,
        WorkingAgentSettingsLoader settingsLoader,
        HandOffOffers handOffOffers,
        TriggerDeduplicator deduplicator,
        AgentModelIdentity? modelIdentity = null,
        ApprovalLoadMeter? agentTraceWriter = null,
        IRemoteCrashSink? remoteHost = null,
        FatigueManager? fatigue = null)
    {
        _logger = logger;
        _agentStore = agentStore;
        _pluginCapabilityIndex = pluginCapabilityIndex;
        _templateExpander = templateExpander;
        _rulesReader = rulesReader;
        _pluginHooks = pluginHooks;
        _manager = manager;
        _contextStore = contextStore;
        _settingsLoader = settingsLoader;
        _handOffOffers = handOffOffers;
        _deduplicator = deduplicator;
        _modelIdentity = modelIdentity;
        _agentTraceWriter = agentTraceWriter;
        _remoteHost = remoteHost;
        _fatigue = fatigue;
        // The gate feeds batches back into HandleFileChangesAsync, and TryFoldIntoFollowUp asks
        // this same gate whether a run is under way.
        RunGate = new AgentRunGate((id, changes) => HandleFileChangesAsync(id, changes), logger);
    }

    /// <summary>Progress of a session that reaches the host outside its event stream.</summary>
    private interface ISessionActivity
    {
        long ActivityTicks(string sessionId);
    }

    // ------------------------------------------------------------------
    // The file-event path.
    // ------------------------------------------------------------------

    /// <summary>
    /// Runs a Filer over a batch of changes in its folder: hand-off moves and its own
    /// writes are dropped, repeats inside the debounce window are skipped, a batch that
    /// arrives while a run is under way folds into that run's follow-up, and the rest is
    /// matched against the folder's rules, split per item where the rules work per item,
    /// run, and handed on along the folder's delegation rules.
    /// </summary>
    private async Task HandleFileChangesAsync(string agentId, List<FileChangeInfo> changes)
    {
        var agent = await ResolveTriggerableAgentAsync(agentId);
        if (agent == null || changes.Count == 0) return;

        // A hand-off's own move is not a trigger.
        var kept = _handOffOffers.Delivery.WithoutDelivered(changes);
        if (kept.Count < changes.Count)
            LogHandOffMovesIgnored(agentId, changes.Count - kept.Count);

        // The agent's own writes: one with no rule lineage never triggers it again; a chained
        // one (it carries the rules that wrote it) may still feed a rule outside that lineage.
        var own = kept.Where(c => c.OriginOrUnknown.Kind == PipelineEventOriginKind.Cascade
                                  && WorkingAgentSessionId.IsOwnedBy(c.OriginOrUnknown.SessionId, agentId)).ToList();
        // A null lineage and an empty one both count as unchained here.
        var ownUnchained = own.Where(c => c.OriginOrUnknown.RuleLineage is not { Count: > 0 }).ToList();
        if (ownUnchained.Count > 0)
        {
            LogOwnWritesIgnored(agentId, ownUnchained.Count);
            // Except yields distinct elements, so this also collapses duplicate entries left in
            // kept, not just the own unchained writes.
            kept = kept.Except(ownUnchained).ToList();
        }
        var chained = own.Except(ownUnchained).ToList();
        if (chained.Count > 0)
        {
            var rules = _rulesReader.TryLoad(agent.FolderPath)?.Rules ?? Array.Empty<CompiledRule>();
            // A chained own write stays only if at least one rule may still fire on it; when the
            // folder has no loadable rules every chained write is unfed and dropped.
            var unfed = chained.Where(c => !rules.Any(r => RuleLineage.MayFire(agentId, r, c))).ToList();
            if (unfed.Count > 0)
            {
                LogChainedOwnWritesUnfed(agentId, unfed.Count);
                kept = kept.Except(unfed).ToList();
            }
        }
        if (kept.Count == 0) return;

        var now = DateTimeOffset.UtcNow;
        var fresh = kept.Where(c => !_deduplicator.ShouldSkipDebounce(agentId, c.Path, now)).ToList();
        if (fresh.Count == 0)
        {
            LogAllChangesDebounced(agentId, kept.Count);
            return;
        }

        // A run of this agent is under way: it covers these changes in its follow-up.
        if (RunGate.TryFoldIntoFollowUp(agentId, fresh)) return;

        // The chain the batch continues: a cascade of an earlier run carries its depth on.
        var origin = fresh.Select(c => c.OriginOrUnknown)
            .OrderByDescending(o => o.Depth)
            .First();
        var chain = DelegationChain.ResolveIncoming(origin.Kind, origin.Depth, origin.RootAgentId,
            origin.ChainStartedAtUtc, now);
        // A refused chain still leaves a row, already completed as Cancelled. ActionsTaken repeats
        // the failure text so the log shows the reason. No run event is published for it.
        if (WouldExceedDepthCeiling(chain) && origin.Kind == PipelineEventOriginKind.Cascade
            && chain.Depth >= DelegationChain.MaxDepth)
        {
            LogDelegationChainDepthCeilingExceeded(agentId, chain.Depth, DelegationChain.MaxDepth);
            var refused = new AgentExecutionEntry
            {
                AgentId = agentId,
                TriggerType = "file_change",
                TriggerFiles = string.Join("\n", fresh.Select(c => $"{c.ChangeType}: {c.Path}")),
                Status = AgentExecutionStatus.Cancelled,
                CompletedAt = DateTimeOffset.UtcNow,
                FailureMessage = RunOutcomeMessages.DelegationDepthRefused(DelegationChain.MaxDepth),
            };
            refused.ActionsTaken = refused.FailureMessage;
            await _agentStore.AddExecutionAsync(refused);
            return;
        }

        var settings = await ReadSettingsOrRefuseAsync(agent, "file_change", null);
        if (settings is null) return;

        if (!await HasInstructionsForAutonomousRunAsync(agent))
        {
            LogNoInstructionsYet(agentId, agent.FolderPath, "file change", fresh.Count, scheduleName: "none");
            return;
        }

        // Notify first: the person hears of the changes, and the run waits for the timeout.
        if (string.Equals(settings.Watch.Mode, "notify-first", StringComparison.OrdinalIgnoreCase))
        {
            var notification = new FileChangeNotification
            {
                AgentId = agentId,
                ChannelId = _contextStore.Resolve(agent.FolderPath),
                FolderPath = agent.FolderPath,
                FolderDisplayName = Path.GetFileName(agent.FolderPath.TrimEnd('/', '\\')),
                Summary = FormatFileChangeSummary(agent, fresh),
                Changes = fresh.Select(c => new FileChangeNotificationItem { Path = c.Path, ChangeType = c.ChangeType }).ToList(),
                PluginAllowList = settings.PluginAllowList,
            };
            // Through the notification fatigue rules (rate limit, quiet hours, digest) when the host has them.
            if (_fatigue is not null)
                _fatigue.Enqueue(notification);
            else
                PublishFileChangeNotification(notification);
            // At most one notify-first timeout is pending per agent: a newer batch cancels the
            // older one, and the older batch's changes are not carried into this one.
            if (_pendingNotifyTimeouts.TryRemove(agentId, out var previous))
            {
                previous.Cancel();
                previous.Dispose();
            }
            var cts = new CancellationTokenSource();
            _pendingNotifyTimeouts[agentId] = cts;
            // The timeout is clamped to at least one minute: 0 or a negative value gives 60000 ms,
            // and 5 gives 300000 ms. A missing action counts as "ignore". The task is not awaited,
            // so its failures are not seen here.
            _ = HandleNotifyFirstTimeoutAsync(agent, fresh, chain,
                (int)TimeSpan.FromMinutes(Math.Max(1, settings.Watch.TimeoutMinutes)).TotalMilliseconds,
                settings.Watch.TimeoutAction ?? "ignore", cts.Token);
            return;
        }

        var envelope = new TriggerEnvelope.FileEvent(agentId, now, fresh);
        var resolution = ResolveRuleState(agent.FolderPath, envelope, chain.IsDelegatedChild,
            (rule, change) => RuleLineage.MayFire(agentId, rule, change));
        LogFileMatchDiagnostic(agentId, agent.FolderPath, fresh.Count, resolution.Matches.Count,
            string.Join(", ", fresh.Select(c => c.Path)), string.Join(", ", resolution.Matches.Select(m => m.Rule.Id)));
        if (StartsNoTurnForUnmatchedEvent(resolution.CompiledRuleCount, resolution.Matches.Count, chain.IsDelegatedChild))
        {
            LogNoRuleMatchedFileEvent(agentId, fresh.Count, resolution.CompiledRuleCount, fresh[0].ChangeType, fresh[0].Path);
            return;
        }

        // A delegated child does no partitioning: every match it has is local, and the check below
        // never routes it onward.
        var partition = chain.IsDelegatedChild
            ? new DelegationPartition()
            : DelegationTargetResolver.Partition(agent.FolderPath, resolution.Matches);
        var localMatches = chain.IsDelegatedChild ? resolution.Matches : partition.LocalMatches;

        // Content already processed by every matched rule is not run again.
        var plan = await ComputeDispatchHashesAsync(agent.FolderPath, localMatches, _logger);
        // With no local matches the hash check is skipped, so a batch that only hands off still
        // reaches delegation routing.
        if (localMatches.Count > 0 && !plan.HasRunnable)
        {
            LogAllRulesAlreadyProcessed(agentId, localMatches.Count);
            return;
        }

        // When the matches only hand off, this folder runs no turn of its own, but the delegation
        // edges below are still routed.
        if (!HandsOffOnly(localMatches, partition))
        {
            var parts = chain.IsDelegatedChild ? null : SplitPerItem(localMatches, fresh, agent.FolderPath);
            if (parts is not null)
                LogPerItemSplit(agentId, fresh.Count, parts.Count);
            // Each part owns its paths, and ForeignTo passes part i the paths the other parts own.
            var owned = parts?.Select(part => OwnedPaths(agent.FolderPath, agentId, part, now, chain)).ToList();
            var all = parts ?? [fresh];
            // Parts run one after another, each awaited before the next starts.
            for (var i = 0; i < all.Count; i++)
            {
                await RunFileChangePartAsync(agent, all[i], chain, plan, partition,
                    owned is null ? null : ForeignTo(owned, i), itemRun: parts is not null);
            }
        }

        if (!chain.IsDelegatedChild && partition.DelegationEdges.Count > 0)
        {
            // Depth 0 starts a new chain rooted at this agent; deeper batches continue the
            // incoming chain with this agent added.
            var routeChain = chain.Depth == 0 ? DelegationChain.Root(agent) : chain.SeedSelf(agent);
            await RouteDelegationsAsync(agent, fresh, partition.DelegationEdges, routeChain, CancellationToken.None);
        }
    }

    /// <summary>One run over one part of a file-change batch.</summary>
    private async Task RunFileChangePartAsync(WorkingAgentEntry agent, List<FileChangeInfo> changes,
        DelegationChain chain, DispatchPlan plan, DelegationPartition partition,
        IReadOnlyList<string>? foreignPaths, bool itemRun)
    {
        // Rules are resolved again for this part with a fresh timestamp, so a single-item part can
        // match fewer rules than the whole batch did.
        var envelope = new TriggerEnvelope.FileEvent(agent.Id, DateTimeOffset.UtcNow, changes);
        var resolution = ResolveRuleState(agent.FolderPath, envelope, chain.IsDelegatedChild,
            (rule, change) => RuleLineage.MayFire(agent.Id, rule, change));
        var localMatches = chain.IsDelegatedChild
            ? resolution.Matches
            : resolution.Matches.Where(m => string.IsNullOrWhiteSpace(m.Rule.TargetFolder)).ToList();
        // When the folder has rules but none match locally for this part, no row is written. With
        // zero compiled rules the run still goes ahead, using the resolution's context.
        if (resolution.CompiledRuleCount > 0 && localMatches.Count == 0 && !chain.IsDelegatedChild)
            return;

        var ruleContext = localMatches.Count > 0
            ? BuildRuleContextSection(localMatches, _pluginCapabilityIndex, _templateExpander, envelope.TriggeredAt)
            : resolution.Context;
        var expectedOutputs = ExtractExpectedOutputPaths(localMatches, _templateExpander,
            envelope.TriggeredAt, agent.FolderPath, _logger);

        var execution = new AgentExecutionEntry
        {
            AgentId = agent.Id,
            TriggerType = "file_change",
            TriggerFiles = string.Join("\n", changes.Select(c => $"{c.ChangeType}: {c.Path}")),
        };
        await _agentStore.AddExecutionAsync(execution);

        var prompt = await BuildFileChangePrompt(agent, changes, ruleContext);
        var writeScope = WriteScopeFor(agent.FolderPath, localMatches, changes, expectedOutputs, itemRun, foreignPaths);

        // Hand-off offers: the folder's delegation targets the run may hand files to.
        HandOffOffers.Window? offer = null;
        var targets = partition.DelegationEdges
            .Select(e => new HandOffOffers.Target(e.Match.Rule.Id, e.ResolvedTargetFolder,
                Path.GetFileName(e.ResolvedTargetFolder.TrimEnd('/', '\\')),
                e.Match.Rule.Task ?? e.Match.Rule.Action,
                changes.Select(c => Path.GetFullPath(c.Path)).ToList()))
            .ToList();
        if (targets.Count > 0 && !chain.IsDelegatedChild)
        {
            try
            {
                offer = _handOffOffers.Open(agent.FolderPath, targets);
                LogHandOffOfferOpened(agent.Id, targets.Count, changes.Count);
                writeScope = WithHandOffs(writeScope ?? new RunWriteScope(null!, null!), offer);
            }
            catch (InvalidOperationException)
            {
                offer = null;
            }
        }

        try
        {
            // Hashes are narrowed to the rules matched for this part, so completion records only
            // what this part's rules earned.
            var fileHashes = plan.FileHashes
                .Where(kv => localMatches.Any(m => m.Rule.Id == kv.Key.RuleId))
                .ToDictionary(kv => kv.Key, kv => kv.Value);
            var ruleHashes = plan.RuleHashes
                .Where(kv => localMatches.Any(m => m.Rule.Id == kv.Key))
                .ToDictionary(kv => kv.Key, kv => kv.Value);
            var model = _modelIdentity?.Resolve(AppBuildingRuns.RoleFor(localMatches));
            await ExecuteAgentAsync(agent, execution, prompt,
                WithRuleLineage(chain, agent.Id, agent.FolderPath, localMatches, changes, envelope.TriggeredAt),
                expectedOutputs,
                onCompleted: written => RecordEarnedRuleRowsAsync(agent.FolderPath, agent.Id, execution.Id,
                    localMatches, ruleHashes, expectedOutputs, written, _logger, chain, model, fileHashes),
                pinnedTools: RuleCapabilityTools.ForMatches(localMatches, _pluginCapabilityIndex),
                writeScope: writeScope,
                itemFiles: ItemFiles(localMatches, changes, itemRun),
                runRole: AppBuildingRuns.RoleFor(localMatches),
                picksHandOffsOnly: offer is not null && localMatches.Count == 0);
        }
        finally
        {
            // The offer is disposed even when the run throws.
            offer?.Dispose();
        }
    }

    /// <summary>
    /// Whether the matched rules only hand off: no local rule matched while at least one
    /// delegation rule did, so this folder runs no turn of its own.
    /// </summary>
    internal static bool HandsOffOnly(IReadOnlyList<TriggerRuleMatch> local, DelegationPartition partition)
        => local.Count == 0 && partition.DelegationEdges.Count > 0;

    /// <summary>
    /// One part per changed file when a matched rule works per item (its output template
    /// carries tokens, so each item owes its own output); <c>null</c> when the batch stays whole.
    /// </summary>
    private static List<List<FileChangeInfo>>? SplitPerItem(
        IReadOnlyList<TriggerRuleMatch> matches, List<FileChangeInfo> changes, string folder)
    {
        // A single change has nothing to split.
        if (changes.Count < 2)
            return null;
        var perItem = matches.Any(m => !string.IsNullOrWhiteSpace(m.Rule.OutputTemplate)
                                       && OutputTemplateTokens.Tokens(m.Rule.OutputTemplate).Count > 0);
        if (!perItem)
            return null;
        // Only changes whose full path begins with the folder's full path (ignoring case) become
        // parts. If none do, the list is empty and no part runs.
        return changes
            .Where(c => Path.GetFullPath(c.Path).StartsWith(Path.GetFullPath(folder), StringComparison.OrdinalIgnoreCase))
            .Select(c => new List<FileChangeInfo> { c })
            .ToList();
    }

    // ------------------------------------------------------------------
    // Delegation routers: each edge becomes a hop into the target's own trigger.
    // ------------------------------------------------------------------

    /// <summary>Hands a file batch's matched delegation edges to their targets; the child runs its own rules.</summary>
    private Task<IReadOnlyList<string>> RouteDelegationsAsync(
        WorkingAgentEntry agent, List<FileChangeInfo> changes, List<DelegationEdge> edges,
        DelegationChain chain, CancellationToken ct)
        => RouteEdgesAsync(agent, edges, chain, (edge, child) =>
        {
            // All matched paths are preferred; otherwise the single matched path is used,
            // otherwise none.
            var relative = edge.Match.AllMatchedPaths ?? (edge.Match.MatchedPath is { } p ? [p] : []);
            var result = _handOffOffers.Delivery.Deliver(agent.FolderPath, relative, child.FolderPath);
            foreach (var (path, reason) in result.NotDelivered)
                LogHandOffNotDelivered(agent.Id, path, reason);
            var items = result.Delivered;
            var moved = items.Select(d => new FileChangeInfo(d, "Created")).ToList();
            // If the match named a file but nothing could be delivered, the hop carries a reason
            // and no continuation.
            if (moved.Count == 0 && changes.Count > 0 && edge.Match.MatchedPath is not null)
                return new HopPlan(items, null, "No file could be handed to the target folder.");
            // Delivered files reach the child as "Created" changes. With nothing moved, the child
            // runs as a manual trigger instead.
            return new HopPlan(items, next => moved.Count > 0
                ? HandleDelegatedFileChangesAsync(child.Id, moved, next)
                : HandleManualTriggerAsync(child.Id, next));
        }, ct);

    /// <summary>Hands a schedule's or manual run's delegation edges on: each target runs by hand.</summary>
    private Task<IReadOnlyList<string>> RouteDelegationsForNonFileAsync(
        WorkingAgentEntry agent, List<DelegationEdge> edges, DelegationChain chain, CancellationToken ct)
        => RouteEdgesAsync(agent, edges, chain,
            (_, child) => new HopPlan(Array.Empty<string>(), next => HandleManualTriggerAsync(child.Id, next)), ct);

    /// <summary>Hands an inbound message's delegation edges on: each target receives the same message.</summary>
    private async Task RouteInboundDelegationsAsync(
        WorkingAgentEntry agent, TriggerEnvelope.Inbound envelope, List<DelegationEdge> edges,
        DelegationChain chain, CancellationToken ct)
        => await RouteEdgesAsync(agent, edges, chain,
            (_, child) => new HopPlan(Array.Empty<string>(),
                next => HandleInboundAsync(envelope with { AgentId = child.Id }, next)), ct);

    /// <summary>A delegated child's file run: the moved files, under the advanced chain.</summary>
    private async Task HandleDelegatedFileChangesAsync(string agentId, List<FileChangeInfo> changes, DelegationChain chain)
    {
        var agent = await ResolveTriggerableAgentAsync(agentId);
        if (agent == null)
        {
            chain.Delegated?.NotStarted("The target folder's Filer is not active.");
            return;
        }
        // The dispatch plan is built from no matches, so the child is not held back by
        // content-hash checks here.
        var plan = await ComputeDispatchHashesAsync(agent.FolderPath, [], _logger);
        await RunFileChangePartAsync(agent, changes, chain, plan, new DelegationPartition(), null, itemRun: false);
        // If the run attached no child execution to the delegated task, the task is marked not
        // started.
        if (chain.Delegated is { ChildExecution: null } task)
            task.NotStarted("The target folder's rules did not match the handed files.");
    }

    /// <summary>True when one more hop would take the chain past its depth ceiling.</summary>
    internal static bool WouldExceedDepthCeiling(DelegationChain chain) => !chain.CanGrow;

    // ------------------------------------------------------------------
    // Gates: the agent, its settings, its plugins.
    // ------------------------------------------------------------------

    /// <summary>The agent when it exists, is active and its folder is present; otherwise null.</summary>
    private async Task<WorkingAgentEntry?> ResolveTriggerableAgentAsync(string agentId)
    {
        var agent = await _agentStore.GetAgentAsync(agentId);
        // Paused and unknown agents are treated the same: no row is written, only a log entry.
        if (agent == null || agent.Status == WorkingAgentStatus.Paused)
        {
            LogAgentNotActive(agentId);
            return null;
        }
        if (!Directory.Exists(agent.FolderPath))
        {
            LogAgentFolderMissing(agentId, agent.FolderPath);
            return null;
        }
        // A Filer in Error is still triggerable: a new trigger is its recovery attempt.
        return agent;
    }

    /// <summary>
    /// The folder's effective settings, or <c>null</c> when its settings file cannot be used:
    /// then nothing runs, and the refusal is recorded on the execution (a new one when none is given).
    /// </summary>
    private async Task<AgentSettingsDto?> ReadSettingsOrRefuseAsync(
        WorkingAgentEntry agent, string triggerType, AgentExecutionEntry? execution)
    {
        try
        {
            return await ReadEffectiveSettingsAsync(_settingsLoader, agent.FolderPath, null, CancellationToken.None);
        }
        catch (AgentSettingsUnreadableException ex)
        {
            LogTriggerRefusedSettingsUnreadable(agent.Id, triggerType, ex.SettingsPath, ex.Kind.ToString());
            var message = RunOutcomeMessages.SettingsUnreadable(ex.SettingsPath, ex.Kind);
            // isNew decides whether the refusal row is inserted or whether the caller's row is
            // updated.
            var isNew = execution is null;
            execution ??= new AgentExecutionEntry { AgentId = agent.Id, TriggerType = triggerType };
            execution.Status = AgentExecutionStatus.Failed;
            execution.CompletedAt = DateTimeOffset.UtcNow;
            execution.ActionsTaken = message;
            execution.FailureMessage = message;
            if (isNew)
                await _agentStore.AddExecutionAsync(execution);
            else
                await _agentStore.UpdateExecutionAsync(execution);
            PublishEvent(RunEnded(agent, execution, "failed", 0) with
            {
                Message = message,
                Reason = "settings_unreadable",
                FailureMessage = message,
            });
            return null;
        }
    }

    /// <summary>The settings that apply to a folder: the cascade of settings files above it.</summary>
    internal static async Task<AgentSettingsDto> ReadEffectiveSettingsAsync(
        WorkingAgentSettingsLoader loader, string folder, string? boundary, CancellationToken ct)
        => (await loader.LoadResolvedAsync(folder, true, boundary, ct)).Settings;

    /// <summary>The allowed plugins the folder's AGENTS.md names.</summary>
    private async Task<IReadOnlyList<string>> ResolveRequiredPluginsAsync(string folder, IReadOnlyList<string>? allowList)
    {
        try
        {
            // Only IO and access errors are swallowed. The result is an empty list, so no plugin
            // counts as required; any other exception propagates.
            return PluginRequirement.RequiredBy(allowList, await DotFilerManager.ReadAgentsMdAsync(folder));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            LogRequiredPluginsUnreadable(folder, ex);
            return Array.Empty<string>();
        }
    }

    internal static IReadOnlyList<string> NotInstalledPlugins(IReadOnlyList<string> required, PluginCapabilityIndex? index)
        => index is null ? Array.Empty<string>() : required.Where(p => !index.IsInstalled(p)).ToList();

    private async Task RecordPluginNotInstalledAsync(
        WorkingAgentEntry agent, AgentExecutionEntry execution, IReadOnlyList<string> plugins)
    {
        var message = RunOutcomeMessages.PluginNotInstalled(plugins);
        // A missing plugin marks the run Unfulfilled, not Failed.
        execution.Status = AgentExecutionStatus.Unfulfilled;
        execution.CompletedAt = DateTimeOffset.UtcNow;
        execution.ActionsTaken = message;
        execution.FailureMessage = message;
        await _agentStore.UpdateExecutionAsync(execution);
        PublishEvent(RunEnded(agent, execution, "unfulfilled", 0) with
        {
            Message = "plugin_not_installed",
            FailureMessage = message,
        });
    }

    // ------------------------------------------------------------------
    // The attempt loop's seams.
    // ------------------------------------------------------------------

    private Task<IReadOnlyList<string>> ExecuteWithRetryAsync(
        WorkingAgentEntry agent,
        AgentExecutionEntry execution,
        RunPrompt prompt,
        DelegationChain chain,
        IReadOnlyList<ExpectedRuleOutput> expectedOutputs,
        Func<IReadOnlyList<string>, Task>? onCompleted,
        IReadOnlyList<string> pinnedTools,
        string? replyPlugin,
        RunWriteScope? writeScope,
        IReadOnlyList<string>? itemFiles,
        DalraDex.Rag.Services.ModelRole runRole,
        bool picksHandOffsOnly)
        => RunWithRetriesAsync(agent, execution, prompt, runRole, expectedOutputs, itemFiles, replyPlugin,
            pinnedTools, writeScope, picksHandOffsOnly, chain, onCompleted);

    private Task<TurnOutcome> ConsumeEventsAsync(
        string agentId,
        string executionId,
        AgentSession session,
        TrustSettings trust,
        string triggerType,
        string? channelId,
        IReadOnlyList<string>? pluginAllowList,
        List<FsWriteEffect> writeEffects,
        List<OutboundSend> outbound,
        CancellationToken ct,
        Action<ServerEvent>? onEvent)
        => ProcessEventStreamAsync(session, writeEffects, ct, onEvent, outbound,
            agentId, executionId, triggerType, channelId, pluginAllowList ?? [], trust);

    private static TurnOutcome BuildOutcome(
        long? totalTokens,
        AgentSession session,
        List<FsWriteEffect> writeEffects,
        StringBuilder text,
        bool hadLlmError,
        string? lastError,
        List<string> toolsCalled,
        ToolCallLedger toolCalls,
        List<string> succeeded,
        List<(string Action, string Target, string Reason)> denied,
        bool externalUnanswered,
        bool writeUnanswered,
        ApprovalTurnLedger approvalTurn)
    {
        var body = AppendHitlDenialCorrection(text.ToString(), denied);
        body = AppendUncalledToolNarrationCorrection(body, toolsCalled, session.OfferedToolNames);
        return new TurnOutcome(
            body,
            hadLlmError,
            toolsCalled,
            totalTokens,
            writeEffects.ToList(),
            succeeded,
            lastError,
            externalUnanswered,
            writeUnanswered,
            toolCalls.Snapshot());
    }

    /// <summary>The paths earlier attempts of this run already changed.</summary>
    internal static IReadOnlyList<string> CarriedWritePaths(
        List<(IReadOnlyList<FsWriteEffect> Effects, DateTime StartedAt)> attempts)
        => attempts.Aggregate((IReadOnlyList<string>)Array.Empty<string>(),
            (acc, a) => UnionPaths(acc, LandedWritePaths(a.Effects, a.StartedAt)));

    /// <summary>
    /// The written paths of an attempt that are on disk now and were touched since it began
    /// (a deleted path counts when it is gone).
    /// </summary>
    internal static IReadOnlyList<string> LandedWritePaths(IEnumerable<FsWriteEffect> effects, DateTime startedAtUtc)
        => effects
            .Where(e => e.Kind == FsChangeKind.Deleted
                ? !File.Exists(e.Path) && !Directory.Exists(e.Path)
                : TouchedSince(e.Path, startedAtUtc - TimeSpan.FromSeconds(2), false))
            .Select(e => Path.GetFullPath(e.Path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    internal static IReadOnlyList<string> UnionPaths(IReadOnlyList<string> first, IReadOnlyList<string> second)
        => first.Concat(second).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>
    /// Whether a path was written at or after <paramref name="sinceUtc"/>; a folder counts when
    /// <paramref name="folderCounts"/> is false and it exists.
    /// </summary>
    internal static bool TouchedSince(string path, DateTime sinceUtc, bool fileOnly)
    {
        // A file counts if either its last-write time or its creation time is at or after the
        // cutoff.
        if (File.Exists(path))
            return File.GetLastWriteTimeUtc(path) >= sinceUtc || File.GetCreationTimeUtc(path) >= sinceUtc;
        // A folder counts only when fileOnly is false.
        return !fileOnly && Directory.Exists(path) && Directory.GetLastWriteTimeUtc(path) >= sinceUtc;
    }

    /// <summary>A retry's request: the original, plus the paths earlier attempts already changed.</summary>
    internal static string RetryPrompt(string request, IReadOnlyList<string> carried)
    {
        // With nothing carried, the request is returned unchanged, not trimmed.
        if (carried.Count == 0)
            return request;
        // The listed paths follow the request after one blank line.
        var sb = new StringBuilder(request.TrimEnd());
        sb.AppendLine();
        sb.AppendLine();
        sb.AppendLine("An earlier attempt of this run already changed these paths; check them before writing again:");
        foreach (var path in carried)
            sb.AppendLine("- " + path);
        return sb.ToString();
    }

    /// <summary>The run text kept on the execution, with the files the run wrote.</summary>
    internal static string? RunRecordText(string? text, IReadOnlyList<string> landed)
    {
        // With no landed files, the text is returned as it is, without truncation.
        if (landed.Count == 0)
            return text;
        var sb = new StringBuilder(text ?? string.Empty);
        if (sb.Length > 0)
            sb.AppendLine().AppendLine();
        // Only file names are listed, not full paths.
        sb.Append("Files written: ").Append(string.Join(", ", landed.Select(Path.GetFileName)));
        return Truncate(sb.ToString());
    }

    /// <summary>Clears what one attempt wrote on the execution row before the next attempt.</summary>
    internal static void ResetRowForRetry(AgentExecutionEntry execution)
    {
        // Fields not cleared here, such as AgentId, TriggerType and TriggerFiles, carry over to
        // the next attempt.
        execution.Status = AgentExecutionStatus.Running;
        execution.CompletedAt = null;
        execution.ActionsTaken = null;
        execution.ToolsCalled = null;
        execution.ToolCalls = null;
        execution.FilesWritten = null;
        execution.Sent = null;
        execution.FactMismatches = null;
        execution.Warning = null;
        execution.WarningCode = null;
        execution.FailureMessage = null;
        execution.ReroutedFrom = null;
        execution.AnsweredBy = null;
    }

    /// <summary>A run that already sent its reply through a messenger tool raises no completion notice.</summary>
    internal static bool ShouldSuppressAgentCompleteNotify(AgentExecutionEntry execution)
        => execution.ToolsCalled?.Any(MessengerSendToolNames.Contains) == true;

    /// <summary>The failure text of a failed attempt.</summary>
    internal static string FailureMessageFor(string? answerFailedReason, string? turnError)
    {
        // An answer-stage failure reason takes precedence over the turn's error text.
        if (answerFailedReason is not null)
            return RunOutcomeMessages.Unfulfilled(answerFailedReason);
        return string.IsNullOrWhiteSpace(turnError)
            ? RunOutcomeMessages.GaveUp
            : "The run stopped with an error: " + turnError.Trim();
    }

    /// <summary>
    /// The warning of an attempt whose model failed at its closing reply after its work landed:
    /// it completes with this warning instead of being retried. <c>null</c> while a retry is left
    /// and nothing landed.
    /// </summary>
    internal static string? AnswerStageWarning(
        string? answerFailedReason, int landed, IReadOnlyList<string> succeeded, bool retryLeft)
    {
        if (answerFailedReason is null)
            return null;
        // No warning is returned when nothing landed and either no tool succeeded or a retry is
        // left. Example: landed 0, two tools succeeded, no retry left gives "0 files written".
        if (landed == 0 && (succeeded.Count == 0 || retryLeft))
            return null;
        return $"The work was done ({landed} file{(landed == 1 ? "" : "s")} written), but the model failed at its closing reply: "
               + RunOutcomeMessages.Unfulfilled(answerFailedReason);
    }

    internal static AgentExecutionStatus AttemptOutcome(bool hadLlmError, string? answerWarning, string? unfulfilled)
    {
        // An LLM error counts as Failed only when no answer-stage warning covers it. Otherwise an
        // unfulfilled reason outranks Completed.
        if (hadLlmError && answerWarning is null)
            return AgentExecutionStatus.Failed;
        return unfulfilled is not null ? AgentExecutionStatus.Unfulfilled : AgentExecutionStatus.Completed;
    }

    /// <summary>A rule's "only for" condition without the parent-steps lead-in the compiler may leave on it.</summary>
    internal static string WithoutParentSteps(string when)
    {
        var text = when.Trim();
        // Only the first matching lead-in is removed, ignoring case: "After the steps above, only
        // PDFs" becomes "only PDFs".
        foreach (var lead in new[] { "after the parent steps, ", "after the steps above, " })
        {
            if (text.StartsWith(lead, StringComparison.OrdinalIgnoreCase))
                return text[lead.Length..];
        }
        return text;
    }

    // ------------------------------------------------------------------
    // Entry points other classes call.
    // ------------------------------------------------------------------

    /// <summary>
    /// Records a folder's rule-compile outage on its execution log, so the Agent Logs panel shows
    /// why its rules stopped matching.
    /// </summary>
    public async Task RecordRulesCompileOutageAsync(string folder, RuleCompileStatus status)
    {
        // Any failure here is logged and swallowed, so a compile outage never fails its caller.
        try
        {
            var agent = await _agentStore.GetAgentByPathAsync(folder);
            // A folder with no agent gets no row.
            if (agent is null)
                return;
            var message = "This folder's instructions could not be turned into rules, so file changes here do not run anything until AGENTS.md compiles again."
                          + (string.IsNullOrWhiteSpace(status.Reason) ? "" : " " + status.Reason);
            await _agentStore.AddExecutionAsync(new AgentExecutionEntry
            {
                AgentId = agent.Id,
                TriggerType = "rules_compile",
                Status = AgentExecutionStatus.Failed,
                CompletedAt = status.At,
                ActionsTaken = message,
                FailureMessage = message,
            });
        }
        catch (Exception ex)
        {
            LogRulesCompileOutageRowFailed(ex, folder);
        }
    }

    /// <summary>Runs the agent over the backlog of files the pending-files scan found.</summary>
    public void StartPendingFiles(string agentId, IReadOnlyList<string> files)
    {
        if (files.Count == 0)
            return;
        // Backlog files carry a User origin, so the own-write filter in HandleFileChangesAsync
        // keeps them.
        var changes = files.Select(f => new FileChangeInfo(f, "Created", PipelineEventOrigin.User)).ToList();
        // The backlog goes through HandleTriggerAsync like any other file event. The task is not
        // awaited.
        _ = HandleTriggerAsync(new TriggerEnvelope.FileEvent(agentId, DateTimeOffset.UtcNow, changes));
    }

    /// <summary>
    /// The paths a run owns, in a fixed order: the list's own items read first when another
    /// part asks what is foreign to it.
    /// </summary>
    private sealed class ForeignFirstOrder<T>(IEnumerable<T> items) : IReadOnlyList<T>
    {
        /// <summary>
        /// Distinct keeps the first occurrence of each item, so the order of first appearance is
        /// preserved.
        /// </summary>
        private readonly List<T> _items = items.Distinct().ToList();

        public T this[int index] => _items[index];

        public int Count => _items.Count;

        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
