/*
 * Runs one agent execution as a loop of attempts. Settings and plugin checks happen once, up
 * front, and either can end the run before any session exists. Each attempt spawns its own
 * session, sends the prompt and consumes events under a deadline. AttemptJudgment then decides
 * whether the attempt completed, went unfulfilled or failed. Failed attempts are retried after a
 * delay, and their write effects carry forward so the next prompt and judgment can count files an
 * earlier attempt already landed. The shared execution row is persisted after every attempt and
 * before each retry.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using DalraDex.Mcp.Sessions;
using DalraDex.Rag.Services;
using DalraDex.Mcp.Errors;
using DalraDex.Mcp.WorkingAgent.Delegation;
using DalraDex.Mcp.WorkingAgent.Pipeline;
using DalraDex.Mcp.WorkingAgent.SelfHealing;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace DalraDex.Mcp.WorkingAgent;

public sealed partial class AgentTriggerService : ITriggerEnvelopeHandler, IAgentEventPublisher
{
    /// <summary>
    /// Runs one execution of an agent: reads its settings, checks the required
    /// plugins, then spawns a session per attempt and judges the outcome.
    /// Attempts that neither complete, go unfulfilled, nor time out are
    /// retried after a delay; carried writes from earlier attempts are passed
    /// to the retry prompt. Returns the paths the final attempt landed.
    /// </summary>
    private async Task<IReadOnlyList<string>> RunWithRetriesAsync(
        WorkingAgentEntry agent,
        AgentExecutionEntry execution,
        RunPrompt prompt,
        ModelRole runRole,
        IReadOnlyList<ExpectedRuleOutput> expectedOutputs,
        IReadOnlyList<string>? itemFiles,
        string? replyPlugin,
        IReadOnlyList<string>? pinnedTools,
        RunWriteScope? writeScope,
        bool picksHandOffsOnly,
        DelegationChain? chain,
        Func<IReadOnlyList<string>, Task>? onCompleted)
    {
        // Holds the paths reported to the caller. A judged attempt, a timeout or a retry reset
        // overwrites it, so only the last attempt's value is returned.
        IReadOnlyList<string> landed = Array.Empty<string>();
        // Grows by one entry per retried attempt. Entries are only added, never removed, so
        // carried writes accumulate across all earlier attempts of this execution.
        var carriedAttempts = new List<(IReadOnlyList<FsWriteEffect> Effects, DateTime StartedAt)>();
        // Shared by every attempt. The send record written to the row reflects all outbound sends
        // made across retries.
        var outbound = new List<OutboundSend>();

        // A null result means the run was refused. It returns with nothing landed, before any
        // attempt or store update in this method.
        var settings = await ReadSettingsOrRefuseAsync(agent, execution.TriggerType, execution);
        if (settings is null)
        {
            return Array.Empty<string>();
        }

        var trust = settings.Trust;
        // When no model identity service is set, modelSpec stays null. It is then passed as null
        // to SendMessageAsync and the tier log is skipped.
        var modelSpec = _modelIdentity?.RunModelSpec(runRole);
        if (modelSpec is not null)
        {
            LogRunOnModelTier(agent.Id, runRole, modelSpec);
        }

        // An expected output outside the trigger tool scope is only logged here. The run still
        // proceeds, and judgment may later report that output as missing.
        var unwritable = UnwritableRuleOutputs(settings.TriggerToolScope, expectedOutputs);
        if (unwritable.Count > 0)
        {
            LogRuleOutputsUnwritableUnderScope(agent.Id, settings.TriggerToolScope, string.Join(", ", unwritable));
        }

        var context = _contextStore.Resolve(agent.FolderPath);
        var requiredPlugins = await ResolveRequiredPluginsAsync(agent.FolderPath, settings.PluginAllowList);
        // Both reply values are worked out from the same reply plugin, required plugins and
        // capability index. replyToolsDue feeds judgment, while relayPlugin decides whether a
        // completed answer is relayed after the attempt.
        var replyToolsDue = ReplyToolsDue(replyPlugin, requiredPlugins, _pluginCapabilityIndex);
        var relayPlugin = RelayPluginDue(replyPlugin, requiredPlugins, _pluginCapabilityIndex);
        var notInstalled = NotInstalledPlugins(requiredPlugins, _pluginCapabilityIndex);
        // A missing plugin ends the execution before any session is spawned. The row is recorded
        // by RecordPluginNotInstalledAsync, not by the retry loop.
        if (notInstalled.Count > 0)
        {
            await RecordPluginNotInstalledAsync(agent, execution, notInstalled);
            return Array.Empty<string>();
        }

        while (true)
        {
            // Each attempt gets a fresh session id from the agent id and the current time. The row
            // is saved with it before spawning, so the stored execution always points at the live
            // attempt's session.
            var sessionId = WorkingAgentSessionId.Create(agent.Id, DateTimeOffset.UtcNow);
            var attemptStartedAt = DateTime.UtcNow;
            var writeEffects = new List<FsWriteEffect>();
            // Derived from every earlier attempt's effects. It is empty on the first attempt.
            var carriedWrites = CarriedWritePaths(carriedAttempts);
            execution.SessionId = sessionId;
            await _agentStore.UpdateExecutionAsync(execution, CancellationToken.None);

            var stopwatch = Stopwatch.StartNew();
            // These flags decide what happens after the try blocks. judged or timedOut ends the
            // execution and notifies, cancelled returns quietly, and all false means a retry or
            // the retry cap.
            var judged = false;
            var timedOut = false;
            var cancelled = false;
            var relayed = false;

            try
            {
                LogExecutionStarted(sessionId, agent.Id, execution.TriggerType);
                PublishEvent(new AgentExecutionEvent
                {
                    AgentId = agent.Id,
                    ExecutionId = execution.Id,
                    Type = "started",
                    TriggerType = execution.TriggerType,
                    Message = execution.TriggerType,
                    ScheduleName = execution.ScheduleName,
                    TriggerFiles = execution.TriggerFiles,
                });

                // Assigned only after SpawnAsync returns, and read through Volatile because the
                // deadline callback polls it from another thread. Until then the busy check sees
                // null and counts no activity.
                AgentSession? runSession = null;
                // Idle time is extended by a busy session, gate activity or queue mutations. Each
                // optional source is left null when its service is absent.
                using var deadline = new RunDeadline(
                    Clocks.Idle,
                    Clocks.Ceiling,
                    Clocks.Poll,
                    () => Volatile.Read(ref runSession) is { IsBusy: true },
                    null,
                    _transitionGate is null ? null : () => _transitionGate.ActivityTicks(sessionId),
                    null,
                    _queueMutations is null ? null : () => _queueMutations.ActivityTicks(sessionId));
                using var removal = new CancellationTokenSource();
                // One token cancels on either deadline expiry or agent removal. The catch filters
                // below tell the two causes apart.
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(deadline.Token, removal.Token);
                // Registers the removal source under the session id so removal can cancel this
                // attempt. Disposal on leaving the scope ends the tracking.
                using var tracked = _inFlight.Track(sessionId, agent.Id, removal);
                var ct = linked.Token;

                try
                {
                    try
                    {
                        var session = await _manager.SpawnAsync(
                            sessionId,
                            context,
                            agent.FolderPath,
                            settings.PluginAllowList,
                            settings.GuardRules?.DisabledRules,
                            settings.Trust.Level,
                            null,
                            execution.TriggerType,
                            settings.Trust.AutoActions,
                            settings.Trust.ConfirmActions,
                            requiredPlugins,
                            settings.SkillAllowList,
                            pinnedTools,
                            writeScope?.Foreign,
                            writeScope?.Only,
                            writeScope?.Items,
                            writeScope?.HandOffs,
                            ct);
                        // Publishes the session to the deadline's busy callback from here on.
                        Volatile.Write(ref runSession, session);
                        session.ActiveChain = chain;

                        await _manager.SendContextUpdateAsync(sessionId, agent.FolderPath, null, ct);

                        if (carriedWrites.Count > 0)
                        {
                            LogRetryCarriesWrites(agent.Id, execution.RetryCount, carriedWrites.Count);
                        }

                        // The request is wrapped with the carried write paths, so a retry knows
                        // which files earlier attempts already wrote.
                        await _manager.SendMessageAsync(
                            sessionId,
                            RetryPrompt(prompt.Request, carriedWrites),
                            modelSpec,
                            ScopeForRun(settings, picksHandOffsOnly),
                            prompt.Instructions,
                            ct);

                        var outcome = await ConsumeEventsAsync(
                            agent.Id,
                            execution.Id,
                            session,
                            trust,
                            execution.TriggerType,
                            context,
                            settings.PluginAllowList,
                            writeEffects,
                            outbound,
                            ct,
                            deadline.Observe);
                        // Stopped right after events are consumed, so the relay and hooks that
                        // follow cannot trip the deadline.
                        deadline.Stop();

                        var text = outcome.Text;
                        var hadLlmError = outcome.HadLlmError;
                        stopwatch.Stop();
                        execution.CompletedAt = DateTimeOffset.UtcNow;
                        execution.DurationMs = (int)stopwatch.ElapsedMilliseconds;
                        execution.ActionsTaken = Truncate(text);
                        execution.ToolsCalled = outcome.ToolsCalled.ToList();
                        execution.ToolCalls = outcome.ToolCalls?.ToList();
                        execution.Sent = SentRecord(outbound);
                        // The checked cast throws OverflowException for a count above
                        // int.MaxValue. The general catch then turns that into a failed, retryable
                        // attempt.
                        execution.TokensUsed = outcome.TotalTokens is long tokens ? checked((int)tokens) : null;

                        // The last argument tells judgment whether retries remain. RetryCount 0, 1
                        // and 2 pass true, and 3 passes false.
                        var judgment = AttemptJudgment.Of(
                            carriedWrites,
                            outcome.WriteEffects,
                            attemptStartedAt,
                            expectedOutputs,
                            replyToolsDue,
                            outcome.ToolsCalled,
                            outcome.SucceededTools,
                            hadLlmError,
                            session.LastTurnUnfulfilledReason,
                            session.LastTurnAnswerFailedReason,
                            execution.RetryCount < 3);
                        var attemptLanded = judgment.Landed;
                        landed = attemptLanded;
                        execution.FilesWritten = attemptLanded.ToList();
                        execution.ActionsTaken = RunRecordText(execution.ActionsTaken, attemptLanded);
                        RecordRuleLaneOutputMismatches(agent.Id, execution.Id, expectedOutputs, attemptLanded);

                        var missingOutputs = judgment.MissingOutputs;
                        var unfulfilledReason = judgment.UnfulfilledReason;
                        var stoppedAfterOutputs = judgment.StoppedAfterOutputs;

                        // Only logged. A reply that describes a tool call without making one does
                        // not change the status.
                        if (outcome.ToolsCalled.Count == 0 && LooksLikeNarratedToolCall(text))
                        {
                            LogToolCallNarratedNotExecuted(sessionId, agent.Id, execution.TriggerType);
                        }

                        var answerWarning = judgment.AnswerWarning;
                        var status = judgment.Outcome;
                        string? deliveryFailure = null;

                        // Relay runs only for a completed status, a resolved relay plugin and an
                        // execution whose notification is not suppressed. It uses
                        // CancellationToken.None because the deadline has already stopped.
                        if (status == AgentExecutionStatus.Completed
                            && relayPlugin is not null
                            && !ShouldSuppressAgentCompleteNotify(execution))
                        {
                            var delivery = await _pluginHooks.RelaySessionMessageAsync(
                                sessionId,
                                context,
                                execution.ActionsTaken,
                                relayPlugin,
                                settings.PluginAllowList,
                                CancellationToken.None);
                            // Set even when delivery fails. The later completion notification then
                            // passes a null reply plugin so the reply is not sent twice.
                            relayed = true;
                            if (!delivery.Delivered)
                            {
                                deliveryFailure = delivery.FailureReason ?? relayPlugin + " could not send the reply";
                                // A failed relay downgrades the attempt to Unfulfilled with a
                                // reason. That judges it and ends the run without a retry.
                                unfulfilledReason = "outward_not_delivered";
                                status = AgentExecutionStatus.Unfulfilled;
                                LogReplyRelayNotDelivered(sessionId, agent.Id, relayPlugin, deliveryFailure);
                            }
                        }

                        execution.ReroutedFrom = session.LastTurnRerouted?.Item1;
                        execution.AnsweredBy = session.LastTurnRerouted?.Item2;
                        execution.FailureMessage = AttemptJudgment.FailureMessage(
                            status,
                            deliveryFailure,
                            unfulfilledReason,
                            missingOutputs,
                            execution.TriggerType == "file_change",
                            trust,
                            outcome.WriteUnanswered,
                            session.LastTurnAnswerFailedReason,
                            outcome.ErrorMessage);

                        // A Failed judgment leaves judged false, so the loop goes on to the retry
                        // checks.
                        if (status == AgentExecutionStatus.Failed)
                        {
                            execution.Status = AgentExecutionStatus.Failed;
                            LogExecutionLlmError(sessionId, agent.Id, text.TrimStart());
                            PublishEvent(AttemptEnded(agent, execution, session, "failed", stopwatch.ElapsedMilliseconds) with
                            {
                                Message = text.TrimStart(),
                                Reason = "model_result",
                            });
                        }
                        else if (status == AgentExecutionStatus.Unfulfilled && unfulfilledReason is not null)
                        {
                            execution.Status = AgentExecutionStatus.Unfulfilled;
                            judged = true;
                            LogExecutionUnfulfilled(sessionId, agent.Id, unfulfilledReason);
                            PublishEvent(AttemptEnded(agent, execution, session, "unfulfilled", stopwatch.ElapsedMilliseconds) with
                            {
                                Message = unfulfilledReason,
                            });
                        }
                        else
                        {
                            execution.Status = AgentExecutionStatus.Completed;
                            execution.FactMismatches = PhotoFactCheck.ForRun(agent.FolderPath, itemFiles, attemptLanded, _logger);
                            var warning = CompletedRunWarning(answerWarning, outcome.ExternalUnanswered, execution.FactMismatches, stoppedAfterOutputs);
                            execution.Warning = warning?.Text;
                            execution.WarningCode = warning?.Code;
                            judged = true;

                            if (answerWarning is not null)
                            {
                                LogExecutionCompletedAnswerFailed(sessionId, agent.Id, session.LastTurnAnswerFailedReason, attemptLanded.Count);
                            }

                            // The hook receives this attempt's landed paths. An exception from it
                            // is logged and does not change the Completed status.
                            if (onCompleted is not null)
                            {
                                try
                                {
                                    await onCompleted(landed);
                                }
                                catch (Exception ex)
                                {
                                    LogOnCompletedHookFailed(sessionId, agent.Id, ex);
                                }
                            }

                            LogExecutionCompleted(sessionId, agent.Id, text.Length);
                            PublishEvent(AttemptEnded(agent, execution, session, "completed", stopwatch.ElapsedMilliseconds) with
                            {
                                Warning = execution.Warning,
                                WarningCode = execution.WarningCode,
                                FactMismatches = execution.FactMismatches,
                            });
                        }
                    }
                    catch (OperationCanceledException) when (removal.IsCancellationRequested)
                    {
                        stopwatch.Stop();
                        cancelled = true;
                        execution.Status = AgentExecutionStatus.Cancelled;
                        execution.CompletedAt = DateTimeOffset.UtcNow;
                        execution.DurationMs = (int)stopwatch.ElapsedMilliseconds;
                        execution.ActionsTaken = "[cancelled] The Filer was removed while this run was in progress.";
                        LogExecutionCancelledByRemoval(sessionId, agent.Id, (int)stopwatch.ElapsedMilliseconds);
                    }
                    catch (OperationCanceledException) when (deadline.Expired)
                    {
                        stopwatch.Stop();
                        deadline.Stop();
                        timedOut = true;
                        execution.Status = AgentExecutionStatus.Failed;
                        execution.CompletedAt = DateTimeOffset.UtcNow;
                        execution.DurationMs = (int)stopwatch.ElapsedMilliseconds;
                        var reason = deadline.Reason;
                        execution.ActionsTaken = "[timeout] " + reason;
                        execution.FailureMessage = reason;
                        landed = UnionPaths(carriedWrites, LandedWritePaths(writeEffects, attemptStartedAt));
                        execution.FilesWritten = landed.ToList();
                        LogExecutionTimeout(sessionId, agent.Id, reason);
                        PublishEvent(RunEnded(agent, execution, "failed", stopwatch.ElapsedMilliseconds) with
                        {
                            Message = reason,
                            Reason = "timeout",
                            FailureMessage = execution.FailureMessage,
                        });
                    }
                    catch (Exception ex)
                    {
                        stopwatch.Stop();
                        execution.Status = AgentExecutionStatus.Failed;
                        execution.CompletedAt = DateTimeOffset.UtcNow;
                        execution.DurationMs = (int)stopwatch.ElapsedMilliseconds;
                        execution.ActionsTaken = "[error] " + ex.Message;
                        execution.FailureMessage = FailureMessageFor(null, ex.Message);
                        LogExecutionFailed(sessionId, agent.Id, ex);
                        RemoteCrashEmit.EmitAgentExecutionFailed(_remoteHost, agent.Id, execution.Id, execution.TriggerType, ex);
                        PublishEvent(RunEnded(agent, execution, "failed", stopwatch.ElapsedMilliseconds) with
                        {
                            Message = ex.Message,
                            Reason = "exception:" + ex.GetType().Name,
                            FailureMessage = execution.FailureMessage,
                        });
                    }
                }
                finally
                {
                    // Runs on every path. The session is always terminated, and termination errors
                    // are swallowed so they cannot replace the attempt's outcome.
                    deadline.Stop();
                    try
                    {
                        await _manager.TerminateAsync(sessionId);
                    }
                    catch
                    {
                    }
                }
            }
            finally
            {
                // Repeated here so exception paths also save the send record before the row is
                // persisted.
                execution.Sent = SentRecord(outbound);
                await _agentStore.UpdateExecutionAsync(execution, CancellationToken.None);
            }

            if (cancelled)
            {
                return landed;
            }

            // TotalRuns counts executions, not attempts. It is bumped only on a terminal path.
            if (judged || timedOut)
            {
                agent.LastTriggeredAt = DateTimeOffset.UtcNow;
                agent.TotalRuns++;
                await _agentStore.UpdateAgentAsync(agent, CancellationToken.None);

                if (ShouldSuppressAgentCompleteNotify(execution))
                {
                    LogAgentCompleteNotifySuppressed(sessionId, agent.Id, context);
                }
                else
                {
                    // Fire-and-forget, so the method does not wait for the notification to finish.
                    _ = NotifyAgentCompleteObservedAsync(
                        sessionId,
                        agent.Id,
                        context,
                        CompletionOf(execution),
                        settings.PluginAllowList,
                        relayed ? null : replyPlugin);
                }

                return landed;
            }

            // With three retries, an execution has at most four attempts. The fourth failure marks
            // the agent itself as Error.
            if (execution.RetryCount >= 3)
            {
                LogMaxRetriesExceeded(agent.Id, execution.RetryCount);
                agent.Status = WorkingAgentStatus.Error;
                agent.LastTriggeredAt = DateTimeOffset.UtcNow;
                agent.TotalRuns++;
                await _agentStore.UpdateAgentAsync(agent, CancellationToken.None);

                if (ShouldSuppressAgentCompleteNotify(execution))
                {
                    LogAgentCompleteNotifySuppressed(sessionId, agent.Id, context);
                }
                else
                {
                    _ = NotifyAgentCompleteObservedAsync(
                        sessionId,
                        agent.Id,
                        context,
                        CompletionOf(execution),
                        settings.PluginAllowList,
                        replyPlugin);
                }

                return landed;
            }

            // Indexed before the increment, so the first three retries read RetryDelays[0], [1]
            // and [2].
            var delay = RetryDelays[execution.RetryCount];
            execution.RetryCount++;
            LogRetryScheduled(agent.Id, execution.RetryCount, 3, (int)delay.TotalSeconds);
            // This attempt's effects are kept before the row is reset. The next attempt's prompt
            // and judgment can then still count its writes.
            carriedAttempts.Add((writeEffects, attemptStartedAt));
            ResetRowForRetry(execution);
            landed = Array.Empty<string>();
            await _agentStore.UpdateExecutionAsync(execution, CancellationToken.None);
            // The wait happens after the reset row is persisted, so the store shows the pending
            // retry during the delay.
            await Task.Delay(delay);
        }
    }
}
