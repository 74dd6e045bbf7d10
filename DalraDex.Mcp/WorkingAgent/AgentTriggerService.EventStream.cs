/*
 * Runs one agent turn by reading the session's event stream and folding each event into reply
 * text, tool-call records, approval results and side-effect lists, then returning a TurnOutcome
 * built by BuildOutcome. Tool start and end events feed a ToolCallLedger and append planned
 * writes, plugin writes and outbound sends to lists the caller owns, so the caller sees those
 * effects after the call returns. Approval requests are published, resolved through
 * ResolveHitlAsync, and turned into ledger entries, denial notes and unanswered flags. A
 * TurnEndEvent and a stream that ends without one both drain pending plugin writes and sends
 * before the outcome is built; only the TurnEndEvent path passes a token count.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using DalraDex.Mcp.Auth;
using DalraDex.Mcp.Sessions;
using DalraDex.Mcp.Telemetry;
using DalraDex.Mcp.WorkingAgent.Delegation;
using DalraDex.Mcp.WorkingAgent.Pipeline;
using DalraDex.Mcp.WorkingAgent.SelfHealing;
using DalraDex.Rag.Services;
using MelnoTro.Host.Protocol;

namespace DalraDex.Mcp.WorkingAgent;

public sealed partial class AgentTriggerService : ITriggerEnvelopeHandler, IAgentEventPublisher
{
    /// <summary>
    /// Keeps all per-turn state in locals and returns on the first TurnEndEvent, so events queued
    /// after it are not read by this call.
    /// </summary>
    private async Task<TurnOutcome> ProcessEventStreamAsync(
        AgentSession session,
        List<FsWriteEffect> writeEffects,
        CancellationToken ct,
        Action<ServerEvent>? onEvent,
        List<OutboundSend> sends,
        string agentId, string executionId, string triggerType, string? channelId,
        IReadOnlyList<string> pluginAllowList, TrustSettings trust)
    {
        // Besides model text, this buffer gets inline [hitl-denied] and [error] markers, so the
        // final reply text also records denials and errors.
        var sb = new StringBuilder();
        var hadLlmError = false;
        string? lastErrorMessage = null;
        var toolsCalled = new List<string>();
        var toolCalls = new ToolCallLedger();
        var succeededTools = new List<string>();
        var deniedActions = new List<(string Action, string Target, string Reason)>();
        // These two flags turn true only when an approval times out for the external class or for
        // the create and modify classes; nothing here resets them.
        var externalUnanswered = false;
        var writeUnanswered = false;
        ApprovalTurnLedger approvalTurn = new();

        await foreach (var serverEvent in session.Events.ReadAllAsync(ct))
        {
            // The callback runs before the switch, so the caller sees every event, including types
            // this method ignores.
            onEvent?.Invoke(serverEvent);

            switch (serverEvent)
            {
                case TextDeltaEvent delta:
                    sb.Append(delta.Content);
                    break;
                case AddendumEvent addendum:
                    sb.Append($"\n\n> ℹ️ {addendum.Content}");
                    break;
                case ToolStartEvent toolStart:
                    toolsCalled.Add(toolStart.Tool);
                    // The ledger keys each call by CallId, so the matching ToolEndEvent can be
                    // paired with this start.
                    toolCalls.Start(toolStart.Tool, toolStart.CallId, toolStart.Input);
                    // A1: collect planned write effects from write tool inputs.
                    if (toolStart.Input is { } toolInput && FsWriteToolCatalog.IsWriteTool(toolStart.Tool))
                        writeEffects.AddRange(FsWriteToolCatalog.GetEffects(toolStart.Tool, toolInput, session.FolderPath));
                    break;
                case ToolEndEvent toolEnd:
                    // A failed tool stays in toolsCalled but is left out of succeededTools.
                    if (toolEnd.Success) succeededTools.Add(toolEnd.Tool);
                    // Pair the completion with its start by callId.
                    toolCalls.End(toolEnd.Tool, toolEnd.CallId, toolEnd.Success);
                    // A1: collect writes performed by plugin tools.
                    writeEffects.AddRange(session.DrainPluginWrites());
                    // Collect outbound sends this tool attempted.
                    sends.AddRange(session.DrainOutboundSends());
                    break;
                case HitlRequestEvent hitl:
                    // Recorded without a resume token; the approval is resolved below.
                    PublishEvent(new AgentExecutionEvent
                    {
                        AgentId = agentId,
                        ExecutionId = executionId,
                        Type = "hitl_request",
                        RequestId = hitl.Id,
                        Action = hitl.Action,
                        Target = hitl.Target,
                        Description = hitl.Description,
                        TriggerType = triggerType,
                        ChannelId = channelId,
                    });
                    // Notify plugins of the approval request.
                    _pluginHooks.RaiseAsync("onAgentHitlRequest",
                        PluginHookPayloads.HitlRequest(agentId, executionId, hitl.Id, hitl.Action, hitl.Target, hitl.Description, channelId),
                        pluginAllowList, CancellationToken.None);
                    {
                        // The coarse class string decides the unanswered flags below; those
                        // comparisons ignore case.
                        var coarseClass = ActionClassifier.ClassifyToString(hitl.Action);
                        // The tick is taken before awaiting resolution, so the ledger's answer
                        // time minus this value covers the whole wait.
                        var askedAtTicks = Environment.TickCount64;
                        var (approved, denyReason, timedOut, delivered) =
                            await ResolveHitlAsync(agentId, executionId, hitl, session, trust, coarseClass, ct);

                        // Only requests that were delivered go into the turn ledger; Asked and
                        // Answered are recorded together once the result is known.
                        if (delivered)
                        {
                            approvalTurn.Asked(hitl.Id, hitl.Action, askedAtTicks);
                            var turnOutcome = timedOut ? "timed_out" : (approved ? "approved" : "denied");
                            var turnEvent = approvalTurn.Answered(hitl.Id, turnOutcome, Environment.TickCount64);
                            if (turnEvent is not null)
                                _agentTraceWriter?.Answered("run", turnEvent);
                        }

                        // Delivered requests are logged as timed_out, approved or denied, and
                        // undelivered ones as allowed or refused; for example delivered=false with
                        // approved=true records "allowed".
                        toolCalls.Approval(
                            delivered ? (timedOut ? "timed_out" : (approved ? "approved" : "denied")) : (approved ? "allowed" : "refused"),
                            hitl.Target);
                        // Example: a timed-out request whose action classifies as "External" sets
                        // externalUnanswered, because the comparison ignores case.
                        if (timedOut && string.Equals(coarseClass, "external", StringComparison.OrdinalIgnoreCase))
                            externalUnanswered = true;
                        if (timedOut && (string.Equals(coarseClass, "create", StringComparison.OrdinalIgnoreCase) || string.Equals(coarseClass, "modify", StringComparison.OrdinalIgnoreCase)))
                            writeUnanswered = true;

                        PublishEvent(new AgentExecutionEvent
                        {
                            AgentId = agentId,
                            ExecutionId = executionId,
                            Type = "hitl_resolved",
                            RequestId = hitl.Id,
                            Action = hitl.Action,
                            Message = denyReason,
                        });

                        // Any unapproved request, whatever the cause, adds a note to the reply and
                        // a (action, target, reason) entry for the outcome.
                        if (!approved)
                        {
                            sb.AppendLine(CultureInfo.InvariantCulture, $"\n[hitl-denied] {hitl.Action} on {hitl.Target}: {denyReason}");
                            deniedActions.Add((hitl.Action, hitl.Target, denyReason));
                        }
                    }
                    break;
                case ErrorEvent error:
                    // Only the latest error message is kept, but each error is also appended to
                    // the text and published as an error log line.
                    hadLlmError = true;
                    lastErrorMessage = error.Message;
                    sb.Append(CultureInfo.InvariantCulture, $"\n[error] {error.Message}");
                    PublishEvent(new AgentExecutionEvent
                    {
                        AgentId = agentId,
                        ExecutionId = executionId,
                        Type = "log_line",
                        LogLevel = "error",
                        LogMessage = error.Message,
                    });
                    break;
                case LocalModelWaitEvent waitEvent:
                    // Report local model queue waits.
                    PublishEvent(new AgentExecutionEvent
                    {
                        AgentId = agentId,
                        ExecutionId = executionId,
                        Type = "local_wait",
                        Waiting = waitEvent.Waiting,
                    });
                    break;
                case TurnEndEvent turnEnd:
                    // A1: collect any writes the plugin itself attempted mid-turn.
                    writeEffects.AddRange(session.DrainPluginWrites());
                    sends.AddRange(session.DrainOutboundSends());
                    // Returning here ends the read loop for this turn, and the event's token total
                    // goes into the outcome.
                    return BuildOutcome(turnEnd.TotalTokens, session, writeEffects, sb, hadLlmError, lastErrorMessage, toolsCalled,
                        toolCalls, succeededTools, deniedActions, externalUnanswered, writeUnanswered, approvalTurn);
            }
        }

        // Event stream ended without a TurnEndEvent (cancellation or abort)
        // A1: still collect writes/tool trace gathered before the abort.
        writeEffects.AddRange(session.DrainPluginWrites());
        sends.AddRange(session.DrainOutboundSends());
        // A null token count is passed on this path because no TurnEndEvent supplied a total.
        return BuildOutcome(null, session, writeEffects, sb, hadLlmError, lastErrorMessage, toolsCalled,
            toolCalls, succeededTools, deniedActions, externalUnanswered, writeUnanswered, approvalTurn);
    }
}
