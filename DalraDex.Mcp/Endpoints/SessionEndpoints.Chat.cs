/*
 * Runs one chat turn over Server-Sent Events. The handler validates the request, finds or revives
 * the session, and then takes one of two paths: the folder Q&A round, or sending the message to
 * the agent process and forwarding its events until a TurnEndEvent arrives. On the agent path,
 * ChatStreamGuard runs beside the event loop. It reads timestamps that the loop updates with
 * Interlocked and cancels the loop when it stops a turn. SSE headers are set only after the turn
 * has started, so the early failures can still answer with their own responses. User and assistant
 * text is appended to the session transcript.
 */
using System.Text;
using DalraDex.Mcp.Channels;
using DalraDex.Mcp.Sessions;
using DalraDex.Mcp.WorkingAgent;
using DalraDex.Mcp.WorkingAgent.AgentTree;
using DalraDex.Rag.Services;
using MelnoTro.Host.Protocol;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace DalraDex.Mcp.Endpoints;

public static partial class SessionEndpoints
{
    /// <summary>
    /// One chat turn, streamed as Server-Sent Events (<c>event: &lt;name&gt;</c> + the event's JSON):
    /// a question the folder's index can answer goes through the folder Q&amp;A round; anything
    /// else is sent to the session's dalradex child, whose events are forwarded as they arrive
    /// until its <c>turn_end</c>. The chat stream guard stops a turn that goes silent, and the
    /// turn is written to the session's transcript.
    /// </summary>
    private static async Task<IResult> HandleChatAsync(
        string id,
        [FromBody] ChatRequestDto dto,
        HttpContext ctx,
        AgentProcessManager mgr,
        WorkingAgentSettingsLoader settingsLoader,
        IOptions<ChannelOptions> channelOpts,
        ILoggerFactory loggerFactory,
        IHostApplicationLifetime lifetime)
    {
        var log = loggerFactory.CreateLogger("DalraDex.Mcp.Sessions");
        // A null body and blank content both end here with 400, before the tool scope is parsed or
        // the session is looked up.
        if (string.IsNullOrWhiteSpace(dto?.Content))
            return Results.BadRequest(new { error = "content is required" });
        TurnToolScope? scope;
        // A scope the parser rejects becomes a 400 carrying its message; a null scope is allowed.
        try { scope = TurnToolScope.Parse(dto.ToolScope, dto.ToolNames, dto.ToolMode); }
        catch (ArgumentException ex) { return Results.BadRequest(new { error = ex.Message }); }

        // Everything below uses this token, which fires when the client disconnects or the host
        // begins stopping.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ctx.RequestAborted, lifetime.ApplicationStopping);
        var ct = linked.Token;
        var content = dto.Content;

        // #1354: a session whose SW was reclaimed comes back from its transcript on disk.
        var session = mgr.Get(id)
            ?? await TryReviveSessionAsync(id, channelOpts.Value.ChannelsBasePath, mgr, settingsLoader, loggerFactory, ct);
        if (session is null)
            return Results.NotFound();

        var assistantText = new StringBuilder();
        // The guard reads this from another task, so every write and read goes through
        // Interlocked.
        long lastActivityMs = Environment.TickCount64;

        // The Q&A round is used only for a session that has not ended, and only when PrepareAsync
        // yields a value. A null result falls through to the agent path.
        if (session.State != AgentSessionState.Ended
            && FolderQuestionAnswer.Applies(ctx.RequestServices, content, dto.Model, scope)
            && await FolderQuestionAnswer.PrepareAsync(ctx, id, content, ct) is { } prepared)
        {
            StartSse(ctx);
            await AppendTranscriptAsync(session, "user", content, null);
            await FolderQuestionAnswer.StreamAsync(ctx, id, content, prepared, assistantText,
                () => Interlocked.Exchange(ref lastActivityMs, Environment.TickCount64), ct);
            // An empty answer writes no assistant entry, because AppendTranscriptAsync skips empty
            // text.
            await AppendTranscriptAsync(session, "assistant", assistantText.ToString(),
                TurnModelIdentity(ResolvedIdentity(ctx.RequestServices, session), dto.Model));
            return Results.Empty;
        }

        // This runs before the message is sent, so whatever it clears belongs to an earlier turn.
        DrainStaleEvents(session);
        try
        {
            await mgr.SendMessageAsync(id, content, dto.Model, scope, ct: ct);
        }
        catch (TurnCancelledBeforeStartException)
        {
            return await WriteCancelledTurnSseAsync(ctx);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested
            && AgentStartRecovery.ShouldRespawn(session.State, session.IsWorkingAgent))
        {
            // The SW died before or while taking the turn: one fresh start.
            log.LogWarning(ex, "Session {SessionId} has no live agent — respawning once", id);
            // Catch filters are tested in order, so a failure that does not qualify for a respawn
            // falls to the next catch. When ct is cancelled, neither filter matches and the
            // exception propagates. After a successful respawn, the new session replaces the old
            // one and the handler continues to the event loop.
            session = await TryRespawnOnceAsync(mgr, settingsLoader, loggerFactory, id, session, content, dto.Model, scope!, log, ct);
            if (session is null)
                return await WriteErrorTurnSseAsync(ctx, AgentStartRecovery.StartFailureMessage);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            log.LogWarning(ex, "Chat turn for session {SessionId} could not start", id);
            return await WriteErrorTurnSseAsync(ctx, ChatErrorMessageSanitizer.SanitizeForUser(ex));
        }

        // SSE starts only once the send has succeeded; every earlier exit writes its own response.
        StartSse(ctx);
        await AppendTranscriptAsync(session, "user", content, null);

        var manager = ctx.RequestServices.GetService<LocalModelManager>();
        // The route is resolved once per turn; it is false when no resolver is registered.
        var localRoute = ctx.RequestServices.GetService<LiveChatRouteResolver>()?.Resolve().IsLocal == true;
        var tools = new ToolsInFlight();
        // A value of 0 means the turn is not waiting; otherwise it holds the tick when the wait
        // began. The next variable follows the same rule.
        long awaitingPersonSinceMs = 0;
        long waitingForSlotSinceMs = 0;
        string? addendum = null;
        ChatStreamGuard.Stop? stopped = null;
        // The guard cancels turnCts to stop the event loop. guardCts stops the guard at the end
        // without touching the turn. Both also follow ct.
        using var turnCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        using var guardCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var guard = ChatStreamGuard.RunAsync(
            () => localRoute && WarmupMessage(manager) is not null,
            stop =>
            {
                // stopped is set before the cancel, so the catch filter below already sees it when
                // the OperationCanceledException arrives.
                stopped = stop;
                turnCts.Cancel();
            },
            ChatStreamGuard.DefaultTimeout,
            ChatStreamGuard.DefaultPollInterval,
            ChatStreamGuard.DefaultWarmupCeiling,
            guardCts.Token,
            lastActivityMs: () => Interlocked.Read(ref lastActivityMs),
            awaitingPersonSinceMs: () => Interlocked.Read(ref awaitingPersonSinceMs),
            toolInFlightSinceMs: tools.OldestSinceMs,
            waitingForSlotSinceMs: () => Interlocked.Read(ref waitingForSlotSinceMs));

        var ended = false;
        try
        {
            // A guard stop, a client disconnect or the host stopping all end this enumeration with
            // OperationCanceledException.
            await foreach (var evt in session.Events.ReadAllAsync(turnCts.Token))
            {
                var now = Environment.TickCount64;
                Interlocked.Exchange(ref lastActivityMs, now);
                // Every event refreshes the activity time. The awaiting-person time is then
                // recomputed from whether this event is a HitlRequestEvent.
                Interlocked.Exchange(ref awaitingPersonSinceMs, ChatStreamGuard.NextAwaitingPersonSinceMs(evt is HitlRequestEvent, now));
                switch (evt)
                {
                    case TextDeltaEvent delta: assistantText.Append(delta.Content); break;
                    case AddendumEvent added: addendum = added.Content; break;
                    case ToolStartEvent start: tools.Started(start.CallId!, start.Tool, now); break;
                    case ToolEndEvent end: tools.Ended(end.CallId!, end.Tool); break;
                    // Waiting stamps the current tick; its end resets the value to 0.
                    case LocalModelWaitEvent wait: Interlocked.Exchange(ref waitingForSlotSinceMs, wait.Waiting ? now : 0); break;
                    // On turn end a ModelEvent is written ahead of the TurnEndEvent itself, so the
                    // client learns the model first. It is skipped when no identity resolves, and
                    // a null model id is sent as "".
                    case TurnEndEvent when TurnModelIdentity(ResolvedIdentity(ctx.RequestServices, session), dto.Model) is { } model:
                        await WriteEventAsync(ctx, new ModelEvent(model.Provider, model.ModelId ?? ""), ct);
                        break;
                }
                // Every event is forwarded, including the ones handled above.
                await WriteEventAsync(ctx, evt, ct);
                if (evt is TurnEndEvent)
                {
                    ended = true;
                    break;
                }
            }
        }
        catch (OperationCanceledException) when (stopped is not null && !ct.IsCancellationRequested)
        {
            // The guard stopped a silent turn: say why, stop the agent's turn, and end the stream cleanly.
            await WriteEventAsync(ctx, GuardStopEvent(stopped.Value, WarmupMessage(manager),
                () => ToolBudgetMessage(tools.OldestTool(), log, id), localRoute), ct);
        }
        catch (OperationCanceledException)
        {
            // The client went away or the host is stopping.
        }
        finally
        {
            // The guard is cancelled and awaited however the loop ended, so it never outlives the
            // request.
            guardCts.Cancel();
            await guard;
        }

        // Without a TurnEndEvent the agent is told to cancel, and its remaining events are drained
        // with CancellationToken.None even if the client has gone. A closing cancelled turn end is
        // written only while the client is still connected.
        if (!ended)
        {
            await mgr.CancelAsync(id);
            await DrainUntilTurnEndAsync(session, CancellationToken.None);
            if (!ct.IsCancellationRequested)
                await WriteEventAsync(ctx, new TurnEndEvent { StopReason = "cancelled" }, ct);
        }

        // An addendum alone is enough to write an assistant entry; AppendAddendum joins it to the
        // streamed text.
        if (assistantText.Length > 0 || addendum is not null)
        {
            await AppendTranscriptAsync(session, "assistant", AppendAddendum(assistantText.ToString(), addendum),
                TurnModelIdentity(ResolvedIdentity(ctx.RequestServices, session), dto.Model));
        }
        return Results.Empty;
    }

    private static void StartSse(HttpContext ctx)
    {
        ctx.Response.ContentType = "text/event-stream";
        ctx.Response.Headers.CacheControl = "no-cache";
        ctx.Response.Headers.Connection = "keep-alive";
    }

    private static async Task WriteEventAsync(HttpContext ctx, ServerEvent evt, CancellationToken ct)
    {
        // Each frame is an event line, a data line with the JSON, and a blank line. The flush
        // after each frame delivers it at once.
        var data = System.Text.Json.JsonSerializer.Serialize(evt, JsonOpts);
        await ctx.Response.WriteAsync($"event: {GetEventName(evt)}\ndata: {data}\n\n", ct);
        await ctx.Response.Body.FlushAsync(ct);
    }

    /// <summary>
    /// Which model the turn ran on: the agent's own report of a rerouted model wins, else the live
    /// chat route (the loaded model when it is local).
    /// </summary>
    private static ModelIdentity? ResolvedIdentity(IServiceProvider services, AgentSession session)
    {
        // The agent's reroute report takes precedence over the live route.
        if (session.LastTurnRerouted is { } rerouted)
            return new ModelIdentity(rerouted.Target, rerouted.Reason);
        if (services.GetService<LiveChatRouteResolver>()?.Resolve() is not { } route)
            return null;
        // For a local route with no LocalModelManager registered, the identity is ("local",
        // route.Model). A remote route without a provider name reports "remote".
        return route.IsLocal
            ? new ModelIdentity("local", services.GetService<LocalModelManager>()?.CurrentModelId ?? route.Model)
            : new ModelIdentity(route.ProviderName ?? "remote", route.Model);
    }

    private static async Task AppendTranscriptAsync(AgentSession session, string entryType, string text, ModelIdentity? model)
    {
        // With no transcript path, or with empty text, nothing is written.
        if (session.TranscriptPath is not { } path || text.Length == 0)
            return;
        await SessionFileReader.AppendEntryAsync(path, entryType, text,
            model is { } m ? new HistoryModelDto(m.Provider, m.ModelId!) : null);
    }
}
