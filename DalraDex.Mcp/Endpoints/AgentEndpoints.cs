using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Hosting;
using MelnoTro.Host.Protocol;
using DalraDex.Mcp.Sessions;
using DalraDex.Mcp.WorkingAgent.Pipeline;
using DalraDex.Mcp.WorkingAgent.Delegation;
using Microsoft.Extensions.Logging;
using DalraDex.Mcp.Hosting;

namespace DalraDex.Mcp.Endpoints;

/// <summary>
/// Agent Protocol (DESIGN.md): Rust→Rust request/response traffic only.
///
///   GET  /api/agent/{sessionId}/inbox       SSE: Rust agent reads user messages,
///                                            cancel, HITL responses, shutdown
///   POST /api/agent/{sessionId}/events      Rust agent pushes AgentEvent JSON
///
/// No MCP here — the Rust agent has no MCP client. The MCP surface for other
/// MCP hosts lives in MCPEndpoints.cs and is unchanged.
/// </summary>
public static class AgentEndpoints
{
    /// <summary>
    /// All routes are per-session capabilities (localhost bearer + CallerScope
    /// inheritance, <see cref="CallerScope.RequireOwnSession{TBuilder}"/>):
    /// inbox/events/outcome/ready operate on the agent's OWN session only.
    /// </summary>
    public static IEndpointRouteBuilder MapAgentEndpoints(this IEndpointRouteBuilder app)
    {
        // Every route takes its sessionId from the path, and RequireOwnSession holds each route to
        // the caller's own session.
        var group = app.MapGroup("/api/agent").RequireOwnSession();

        // SSE stream: agent reads inbox
        group.MapGet("{sessionId}/inbox", async (
            string sessionId,
            AgentProcessManager mgr,
            IHostApplicationLifetime lifetime,
            HttpContext ctx) =>
        {
            // An unknown session gets a 404 before any SSE header is set, so nothing is streamed.
            var session = mgr.Get(sessionId);
            if (session is null) return Results.NotFound();

            // Headers must be set before the first WriteAsync, because the first write sends them.
            ctx.Response.ContentType = "text/event-stream";
            ctx.Response.Headers.CacheControl = "no-cache";
            ctx.Response.Headers.Connection = "keep-alive";

            // The stream ends when either the client disconnects or the host starts stopping.
            // Without the lifetime token, the loop would keep waiting on the inbox through
            // shutdown.
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(
                ctx.RequestAborted, lifetime.ApplicationStopping);
            var ct = linkedCts.Token;

            try
            {
                await foreach (var cmd in session.Inbox.ReadAllAsync(ct))
                {
                    var eventName = GetCommandEventName(cmd);
                    var json = JsonSerializer.Serialize(cmd, JsonOpts);
                    // SSE framing: an "event:" line names the command, a "data:" line carries the
                    // single-line JSON, and a blank line ends the event. Example: "event:
                    // cancel\ndata: {...}\n\n".
                    await ctx.Response.WriteAsync($"event: {eventName}\ndata: {json}\n\n", ct);
                    // Flushing after each command makes it reach the agent at once instead of
                    // sitting until the buffer fills.
                    await ctx.Response.Body.FlushAsync(ct);

                    // Shutdown is always the last command written; the stream closes right after
                    // it.
                    if (cmd is ShutdownRequest) break;
                }
            }
            catch (OperationCanceledException)
            {
                // Client or shutdown lifetime disconnected — normal
            }

            // The body has already been written, so no further result content is produced.
            return Results.Empty;
        });

        // Event push: agent pushes AgentEvent
        group.MapPost("{sessionId}/events", async (
            string sessionId,
            AgentProcessManager mgr,
            PendingWriteRegistry pendingWrites,
            ILoggerFactory loggerFactory,
            HttpContext ctx) =>
        {
            var session = mgr.Get(sessionId);
            if (session is null) return Results.NotFound();

            ServerEvent? ev;
            try
            {
                // JsonOpts uses snake_case_lower, so a property such as CallId is read from
                // "call_id".
                ev = await JsonSerializer.DeserializeAsync<ServerEvent>(
                    ctx.Request.Body, JsonOpts, ctx.RequestAborted);
            }
            catch (JsonException)
            {
                return Results.BadRequest(new { error = "Invalid event JSON" });
            }

            // A literal JSON "null" body deserializes to null rather than throwing.
            if (ev is null) return Results.BadRequest(new { error = "Empty event body" });

            // Lifecycle side effects for the declared-write pipeline.
            //  tool_start(write tool) → synthesize Declared pending writes
            //  tool_end               → close the pairing (GraphCrawl closes here)
            //  turn_end               → reconciliation fallback (close all attempts)
            if (ev is ToolStartEvent toolStart && toolStart.Input is { } toolInput)
            {
                // This runs before the HITL handling and before Publish, so the pending writes
                // exist before any subscriber sees the tool_start.
                RegisterPendingWrites(
                    toolStart.Tool, toolInput, sessionId, pendingWrites,
                    loggerFactory.CreateLogger("DalraDex.Mcp.Endpoints.AgentEndpoints"),
                    session.ActiveChain, toolStart.CallId, session.FolderPath);
            }
            else if (ev is ToolEndEvent toolEnd && toolEnd.CallId is { } endCallId)
            {
                // A tool_end without a call id closes nothing here; its writes stay open until
                // turn_end.
                pendingWrites.CloseCall(sessionId, endCallId);
            }
            else if (ev is TurnEndEvent)
            {
                // This closes every remaining attempt for the session, including calls whose
                // tool_end never arrived or carried no id.
                pendingWrites.CloseSession(sessionId);
            }

            // Update session state on lifecycle events
            if (ev is HitlRequestEvent hitl)
            {
                // A request this chat's standing grants cover is answered at once; any other waits for the person.
                if (session.Grants.Covers(hitl.Action, hitl.Target, hitl.Description))
                {
                    // An auto-approved request returns here. It leaves the state as it was, does
                    // not stamp activity and is never published, so the person never sees it.
                    await mgr.SendHitlResponseAsync(sessionId, true, null, hitl.Id);
                    return Results.NoContent();
                }
                session.Grants.Asked(hitl.Id, hitl.Action, hitl.Target, hitl.Description);
                // TickCount64 is monotonic milliseconds and is unaffected by wall-clock changes.
                session.ApprovalLoad.Asked(hitl.Id, hitl.Action, Environment.TickCount64);
                session.State = AgentSessionState.AwaitingHitl;
            }
            else if (ev is TurnEndEvent)
                session.State = AgentSessionState.Running;

            // Only events that were not auto-approved reach this point.
            session.LastActivityAt = DateTimeOffset.UtcNow;
            session.Publish(ev);
            return Results.NoContent();
        });

        // Per-turn cryptic outcome. 202-equivalent NoContent.
        group.MapPost("{sessionId}/outcome", async (
            string sessionId,
            AgentProcessManager mgr,
            DalraDex.Mcp.Diagnostics.IDefensivePathTracker defensivePathTracker,
            HttpContext ctx) =>
        {
            var session = mgr.Get(sessionId);
            if (session is null) return Results.NotFound();

            try
            {
                using var doc = await JsonDocument.ParseAsync(
                    ctx.Request.Body, cancellationToken: ctx.RequestAborted);
                if (doc.RootElement.TryGetProperty("outcome", out var outcomeEl))
                {
                    // A missing "outcome", or an outcome not listed below, answers 204 and changes
                    // nothing.
                    var outcome = outcomeEl.GetString();
                    if (outcome == "unfulfilled")
                    {
                        var reason = doc.RootElement.TryGetProperty("reason", out var reasonEl)
                            ? reasonEl.GetString()
                            : null;
                        // A missing or null reason is recorded as "unspecified", so this field is
                        // always non-null after an unfulfilled outcome.
                        session.LastTurnUnfulfilledReason = reason ?? "unspecified";
                    }
                    else if (outcome == "answer_failed")
                    {
                        var reason = doc.RootElement.TryGetProperty("reason", out var reasonEl)
                            ? reasonEl.GetString()
                            : null;
                        // Same rule as for unfulfilled: absence becomes "unspecified".
                        session.LastTurnAnswerFailedReason = reason ?? "unspecified";
                    }
                    else if (outcome == "guard")
                    {
                        // Dual-side MUST: only wire-valid (stage, verdict)
                        // pairs merge (others are ignored).
                        if (doc.RootElement.TryGetProperty("stage", out var stageEl)
                            && stageEl.GetString() is { } stage
                            && DalraDex.Wire.AgentHostWire.GuardStages.All.Contains(stage)
                            && doc.RootElement.TryGetProperty("reason", out var verdictEl)
                            && verdictEl.GetString() is { } verdict
                            && DalraDex.Wire.AgentHostWire.GuardVerdicts.All.Contains(verdict))
                        {
                            // Keyed by stage, so a later verdict for the same stage replaces the
                            // earlier one. The verdict is read from the "reason" property.
                            session.LastTurnGuards[stage] = verdict;
                        }
                    }
                    else if (outcome == "rerouted")
                    {
                        // The session's resolved model. Latest event
                        // wins (a further chain hop re-fires).
                        if (doc.RootElement.TryGetProperty("provider", out var providerEl)
                            && providerEl.GetString() is { Length: > 0 and <= 64 } provider)
                        {
                            // The provider must be 1–64 characters or nothing is recorded. A model
                            // that is not a string of 1–128 characters becomes null while the
                            // provider is still kept.
                            string? model = doc.RootElement.TryGetProperty("model", out var modelEl)
                                && modelEl.ValueKind == System.Text.Json.JsonValueKind.String
                                && modelEl.GetString() is { Length: > 0 and <= 128 } m
                                ? m
                                : null;
                            session.LastTurnRerouted = (provider, model);
                        }
                    }
                    else if (outcome == "offered_tools")
                    {
                        // The tools the SPA actually
                        // offered its session agent this turn. Latest wins
                        // (one truth per session turn). Observability only —
                        // never influences the crawl's authority lane.
                        if (doc.RootElement.TryGetProperty("toolNames", out var namesEl)
                            && namesEl.ValueKind == System.Text.Json.JsonValueKind.Array)
                        {
                            // The whole list is replaced. Null entries are dropped by OfType, so a
                            // JSON null in the array never lands in the list.
                            session.OfferedToolNames =
                            [
                                .. namesEl.EnumerateArray().Select(e => e.GetString()!)
                                    .OfType<string>()
                            ];
                        }
                    }
                    else if (outcome == "defensive_event")
                    {
                        // A defensive-path firing (the
                        // CWD-fallback WARN). Record into the per-session
                        // defensive-path tracker. Category values are Rust's
                        // field_guard dimension names (agent_hostwire::Category).
                        if (doc.RootElement.TryGetProperty("category", out var defCategoryEl)
                            && doc.RootElement.TryGetProperty("detail", out var defDetailEl)
                            && defCategoryEl.GetString() is { Length: > 0 } defCategory
                            && defDetailEl.GetString() is { } defDetail)
                        {
                            // The category must be non-empty; an empty detail is still recorded.
                            defensivePathTracker.Record(defCategory, defDetail);
                        }
                    }
                }
            }
            catch (JsonException)
            {
                // Only malformed JSON gets a 400. Well-formed JSON of the wrong shape is ignored
                // and answered 204.
                return Results.BadRequest(new { error = "Invalid outcome JSON" });
            }
            return Results.NoContent();
        });

        // Ready signal: agent connected and Initialize handshake complete
        group.MapPost("{sessionId}/ready", async (
            string sessionId,
            AgentProcessManager mgr,
            HttpContext ctx) =>
        {
            var session = mgr.Get(sessionId);
            if (session is null) return Results.NotFound();

            // Optional: Rust agent sends its internal session_id for registry correlation
            try
            {
                using var doc = await JsonDocument.ParseAsync(
                    ctx.Request.Body, cancellationToken: ctx.RequestAborted);
                // If "session_id" is present but JSON null, ActualSessionId becomes null.
                if (doc.RootElement.TryGetProperty("session_id", out var sidEl))
                    session.ActualSessionId = sidEl.GetString();
            }
            catch { /* body optional — empty POST is valid */ }

            // The state is set and readiness signalled whether or not the body parsed.
            session.State = AgentSessionState.Running;
            session.SetReady();
            return Results.NoContent();
        });

        return app;
    }

    /// <summary>
    /// Any other request type is sent under the event name "unknown".
    /// </summary>
    private static string GetCommandEventName(ServerRequest cmd) => cmd switch
    {
        UserMessageRequest     => "user_message",
        CancelRequest          => "cancel",
        HitlResponseRequest    => "hitl_response",
        ContextUpdateRequest   => "context_update",
        ShutdownRequest        => "shutdown",
        _                      => "unknown",
    };

    /// <summary>
    /// Synthesize a Declared pending write per affected parent
    /// directory for recognized write tools (chat: WriteFileHandler.cs:80-81).
    /// Catalog-driven; positional envelope only (never RustChatAssembler's
    /// value-matching pairer, which caused the 29→45 duplication).
    /// </summary>
    internal static void RegisterPendingWrites(
        string toolName,
        JsonElement input,
        string sessionId,
        PendingWriteRegistry pendingWrites,
        ILogger logger,
        DelegationChain? activeChain = null,
        string? callId = null,
        string? sessionFolder = null)
    {
        // Tools not in the catalog register nothing and log nothing.
        if (!FsWriteToolCatalog.IsWriteTool(toolName)) return;

        // Without a call id, each call gets its own key: "unpaired:" plus 32 hex digits. Such
        // writes never share a key, so no tool_end can close them; only turn_end does.
        var pairKey = callId ?? $"unpaired:{Guid.NewGuid():N}";

        int count = 0;
        var effects = FsWriteToolCatalog.GetEffects(toolName, input, sessionFolder);
        // Every effect and each parent directory gets its own registration under the same pairKey,
        // so a single CloseCall closes them all.
        foreach (var effect in FsWriteToolCatalog.WithParentDirectories(effects))
        {
            // Runtime consumption: stamp the chain's lineage item for this
            // exact output path (worker-declared target ⊇ this effect = the
            // binding case; no target = untraced/ambiguous, nothing stamped) so
            // the Ordered folder reorder can never silently move a declared
            // output. BridgeActivities materializes AgentWorkerRegistered before
            // the call's start event, and the delegation call never emits
            // tool_start — no race. The stamp is the item's array as
            // declared (the multi-output CHAIN — producer followedBy reads
            // output 0 / followedBy[i] writes output i); Lineage==null is
            // byte-identical to before.
            pendingWrites.Register(
                effect,
                sessionId,
                null,
                activeChain?.Depth ?? 0,
                activeChain?.RootAgentId,
                activeChain?.StartedAtUtc,
                pairKey,
                LineageFor(activeChain, effect.Path),
                activeChain?.Lineage?.ItemFor(effect.Path));
            count++;
        }
        // Nothing is logged when the tool produced no effects.
        if (count > 0)
            LogPendingWritesRegistered(logger, toolName, count, sessionId, null);
    }

    /// <summary>The chain lineage stamp for one effect path: the worker's
    /// declared LineageItem[] when the declared output path matches the
    /// effect (equality or containment). No item / no match / compiled-out →
    /// null (nothing stamped, behavior unchanged).</summary>
    internal static IReadOnlyList<string>? LineageFor(
        DelegationChain? chain, string path)
        => chain?.Lineage?.ForOutput(path) is { Count: > 0 } lineage ? lineage : null;

    /// <summary>
    /// One options object governs both inbox serialization and event deserialization, so both
    /// directions use snake_case names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
    };

    private static readonly Action<ILogger, string, int, string, Exception?> LogPendingWritesRegistered =
        LoggerMessage.Define<string, int, string>(
            LogLevel.Debug,
            new EventId(7401, "LogPendingWritesRegistered"),
            "RP-1 pending writes registered: tool={Tool} count={Count} session={Session}");

}
