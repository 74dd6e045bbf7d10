using System.Collections.Concurrent;
using DalraDex.Mcp.Notifications;
using DalraDex.Mcp.Sessions;
using DalraDex.Mcp.WorkingAgent.SelfHealing;
using DalraDex.Rag.Services;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace DalraDex.Mcp.WorkingAgent;

/// <summary>
/// Uses a DI-registered <see cref="IWorkingAgentService"/> to honor agent triggers
/// (schedule, file-change, and result) end-to-end.
///
/// Every agent run flows through <see cref="IWorkingAgentService.ExecuteAsync"/>,
/// which is the single sink for <see cref="AgentExecutionEvent"/>s. This service
/// supplies the self-heal recovery hook and publishes each event it
/// produces on the bus (which fans it out to per-agent and global subscribers).
/// </summary>
public sealed partial class AgentTriggerService : ITriggerEnvelopeHandler, IAgentEventPublisher
{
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

    /// <summary>
    /// The key must match the agentId:requestId form used when the wait was registered. TryRemove
    /// lets only the first response complete the wait. Returns false for an unknown id, a repeat
    /// answer, or a wait already cancelled by CloseAgentStreams.
    /// </summary>
    public bool RespondHitl(string agentId, string requestId, bool approved, string reason)
    {
        var key = agentId + ":" + requestId;
        if (!_pendingHitlRequests.TryRemove(key, out var entry))
            return false;
        entry.ResponseTcs.TrySetResult((approved, reason));
        return true;
    }

    /// <summary>
    /// The interface publish path goes to the same bus as internal events.
    /// </summary>
    void IAgentEventPublisher.Publish(AgentExecutionEvent evt) => PublishEvent(evt);

    /// <summary>
    /// Structured agent notification (FileChangeNotification AgentExecution contract).
    /// Published on the agent's event stream with <c>type=file_change_notify</c> and
    /// the populated structured fields.
    /// </summary>
    public void PublishFileChangeNotification(FileChangeNotification notification)
    {
        var evt = new AgentExecutionEvent
        {
            AgentId = notification.AgentId,
            ExecutionId = $"notify-{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds():x}",
            Type = "file_change_notify",
            TriggerType = "file_change",
            Message = notification.Summary,
            ChannelId = notification.ChannelId,
            FolderPath = notification.FolderPath,
            FolderDisplayName = notification.FolderDisplayName,
            Changes = notification.Changes,
            IsDigest = notification.IsDigest,
        };
        // Subscribers get the event before plugins are told. The hook uses CancellationToken.None
        // and is not awaited, so this method never waits on or fails with a plugin.
        PublishEvent(evt);

        // Raise the onFileChangeNotify plugin hook, fire-and-forget.
        _ = _pluginHooks.RaiseAsync(
            "onFileChangeNotify",
            PluginHookPayloads.FileChangeNotify(notification),
            notification.PluginAllowList,
            CancellationToken.None);
    }

    public (Guid Token, IAsyncEnumerable<AgentExecutionEvent> Stream) SubscribeExecutionEvents(
        string agentId, CancellationToken cancellationToken = default) =>
        _eventBus.Subscribe(agentId: agentId, cancellationToken: cancellationToken);

    public (Guid Token, IAsyncEnumerable<AgentExecutionEvent> Stream) SubscribeGlobal(
        CancellationToken cancellationToken = default) =>
        _eventBus.Subscribe(agentId: null, cancellationToken: cancellationToken);

    public void Unsubscribe(Guid token) => _eventBus.Unsubscribe(token);

    public IReadOnlyList<string> RunningAgentIds() => _eventBus.RunningAgentIds();

    /// <summary>
    /// Cancel every execution currently registered for
    /// <paramref name="agentId"/> and release its run-gate slot.
    /// Returns the number of executions cancelled.
    /// </summary>
    public int CancelExecutionsForAgent(string agentId)
    {
        var cancelled = _inFlight.CancelForAgent(agentId);
        // This agent is gone or being torn down — its per-agent run slot entry
        // must not outlive it.
        RunGate.Forget(agentId);
        LogAgentRemovalCancelled(agentId, cancelled);
        return cancelled;
    }

    /// <summary>
    /// Agent-removal sink: complete every live stream registered for
    /// <paramref name="agentId"/> AND cancel any HITL waits owned by that agent.
    /// </summary>
    public void CloseAgentStreams(string agentId)
    {
        _eventBus.CloseAgent(agentId);

        // Keys on a ConcurrentDictionary is a snapshot, so removing during the loop is allowed.
        // TryRemove skips entries a concurrent RespondHitl took first.
        foreach (var key in _pendingHitlRequests.Keys)
        {
            // The trailing colon stops agent "a1" from matching keys of agent "a10".
            if (key.StartsWith(agentId + ":", StringComparison.Ordinal)
                && _pendingHitlRequests.TryRemove(key, out var entry))
            {
                // The awaiting approval resolution observes cancellation rather than an answer.
                entry.ResponseTcs.TrySetCanceled();
            }
        }
    }

    private void PublishEvent(AgentExecutionEvent evt) => _eventBus.Publish(evt);

    private void PublishEvent(string agentId, string executionId, string type, string? message = null) =>
        PublishEvent(new AgentExecutionEvent
        {
            AgentId = agentId,
            ExecutionId = executionId,
            Type = type,
            Message = message,
        });
}
