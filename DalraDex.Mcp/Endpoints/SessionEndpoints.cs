using System.Net.Http.Json;
using System.Threading.Channels;
using DalraDex.Mcp.Channels;
using DalraDex.Mcp.Sessions;
using DalraDex.Mcp.Versions;
using DalraDex.Mcp.WorkingAgent;
using DalraDex.Rag.Services;
using ChannelOptions = DalraDex.Mcp.Channels.ChannelOptions;
using MelnoTro.Host.Protocol;
using Microsoft.AspNetCore.Mvc;

namespace DalraDex.Mcp.Endpoints;

public static partial class SessionEndpoints
{
    /// <summary>
    /// JSON options for the session endpoints. <see cref="FilerServerEventResolver"/> makes serialisation
    /// total: Filer's own wire events (references, model selection, title, addendum, local-model wait)
    /// are part of this wire format, and a bare <c>JsonSerializer.Serialize(evt)</c> on the abstract
    /// <see cref="ServerEvent"/> cannot name their concrete types — every one of them failed with NotSupportedException.
    /// </summary>
    internal static readonly System.Text.Json.JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        TypeInfoResolver = FilerServerEventResolver.Instance,
    };

    /// <summary>
    /// Maps the session API under /api/sessions: listing, creating, chat turns, HITL answers,
    /// grants, undo, context, history and delete.
    /// </summary>
    public static IEndpointRouteBuilder MapSessionEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api/sessions");

        group.MapGet("", async (
            [FromQuery(Name = "channel_id")] string? channelId,
            ChannelRegistry registry,
            Microsoft.Extensions.Options.IOptions<ChannelOptions> channelOpts,
            Microsoft.Extensions.Logging.ILoggerFactory loggerFactory) =>
        {
            var summaries = new List<SessionSummaryDto>();
            var enumLog = loggerFactory.CreateLogger("DalraDex.Mcp.Sessions");

            if (channelId is not null)
            {
                // Single channel
                var sessionsDir = registry.GetSessionsPath(channelId);
                // A single channel is read even if it is not registered, unlike the all-channels
                // scan below.
                if (Directory.Exists(sessionsDir))
                {
                    var entry = await registry.GetAsync(channelId);
                    summaries.AddRange(SessionFileReader.EnumerateSummaries(
                        sessionsDir, channelId, entry?.Path, enumLog));
                }
            }
            else
            {
                // All registered channels under the data root. Only scan
                // channel directories that are currently registered — stale directories
                // (e.g. deleted projects) may persist on disk without ever being cleaned up.
                var registeredIds = await registry.GetRegisteredChannelIdsAsync();
                var baseDir = channelOpts.Value.ChannelsBasePath;
                if (Directory.Exists(baseDir))
                {
                    foreach (var channelDir in Directory.GetDirectories(baseDir))
                    {
                        var chId = Path.GetFileName(channelDir);
                        if (!registeredIds.Contains(chId)) continue;
                        var sessionsDir = Path.Combine(channelDir, "sessions");
                        if (Directory.Exists(sessionsDir))
                        {
                            var entry = await registry.GetAsync(chId);
                            summaries.AddRange(SessionFileReader.EnumerateSummaries(
                                sessionsDir, chId, entry?.Path, enumLog));
                        }
                    }
                }
            }

            // Summaries from all channels are merged and sorted newest first.
            var sorted = summaries.OrderByDescending(s => s.CreatedAt).ToArray();
            return Results.Ok(sorted);
        });

        group.MapPost("", async (
            [FromBody] CreateSessionDto dto,
            AgentProcessManager mgr,
            ChannelResolver resolver,
            IPluginHookNotifier hooks,
            DalraDex.Mcp.WorkingAgent.AgentTree.WorkingAgentSettingsLoader settingsLoader,
            Microsoft.Extensions.Logging.ILoggerFactory loggerFactory,
            CancellationToken ct) =>
        {
            // Hex Unix milliseconds, then the first 8 hex digits of a GUID. For example,
            // 1700000000000 ms gives "18bcfe56800-" followed by those 8 digits.
            var sessionId = $"{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds():x}-{Guid.NewGuid().ToString("N")[..8]}";
            // An explicit ChannelId wins. Otherwise the channel is resolved from the path.
            var channelId = dto?.ChannelId ?? resolver.Resolve(dto?.Path);

            // Resolve plugins from scope_root + user, pass to SW.
            var created = await SpawnChatSessionAsync(
                mgr, settingsLoader, loggerFactory,
                sessionId, channelId, dto?.Path, "user_chat", ct);

            // Send initial context
            await mgr.SendContextUpdateAsync(sessionId, dto?.Path, null, ct);

            // Notify plugins that a new session started. Fire-and-forget.
            hooks.RaiseAsync(
                "onSessionStart",
                new System.Text.Json.Nodes.JsonObject
                {
                    ["sessionId"] = sessionId,
                    ["channelId"] = channelId,
                },
                created.PluginAllowList,
                CancellationToken.None);

            return Results.Json(new { sessionId, channelId }, JsonOpts);
        });

        // "is this session/project chat still alive?" Lets the caller
        // re-attach across page refresh + desktop restart while the detached
        // SW process is still running.
        group.MapGet("{id}", (string id, AgentProcessManager mgr) =>
        {
            // This only looks at live sessions, so a reclaimed session gives 404 here even though
            // a chat turn would revive it.
            var session = mgr.Get(id);
            if (session is null) return Results.NotFound();
            // The state is sent in camelCase, for example Ended becomes "ended".
            return Results.Ok(new
            {
                sessionId = id,
                channelId = session.ChannelId,
                state = System.Text.Json.JsonNamingPolicy.CamelCase.ConvertName(session.State.ToString()),
            });
        });

        // SSE streaming turn.
        group.MapPost("{id}/chat", HandleChatAsync);

        group.MapPost("{id}/cancel", async (string id, AgentProcessManager mgr) =>
        {
            await mgr.CancelAsync(id);
            return Results.Ok();
        });

        group.MapPost("{id}/hitl", async (string id, [FromBody] HitlResponseDto resp, AgentProcessManager mgr, DalraDex.Mcp.Telemetry.ApprovalLoadMeter approvalLoad) =>
        {
            var session = mgr.Get(id);
            if (session is null || session.State == AgentSessionState.Ended)
                return Results.NotFound();

            // Counted once, whatever the answer resolves to.
            var decision = !resp.Approved ? "denied"
                : string.Equals(resp.Scope, "chat", StringComparison.OrdinalIgnoreCase) ? "approved_for_chat"
                : "approved";
            // The meter records only when the session's own tracker returns a span for this
            // request id.
            if (session.ApprovalLoad.Answered(resp.RequestId, decision, Environment.TickCount64) is { } span)
                approvalLoad.Answered("chat", span);

            ChatGrants.Grant? granted = null;
            string? refusal = null;
            // Session scope: remembered for this chat only,
            // discarded with the session.
            if (resp.Approved && string.Equals(resp.Scope, "chat", StringComparison.OrdinalIgnoreCase))
                session.Grants.TryGrant(
                    resp.RequestId, session.ExplorerPath ?? session.FolderPath, out granted, out refusal);
            // The answer reaches the agent whether or not the grant was accepted. The refusal only
            // goes back to the caller.
            await mgr.SendHitlResponseAsync(id, resp.Approved,
                DalraDex.Wire.ApprovalWire.ReasonOf(resp.Approved, resp.Reason, resp.Instead),
                resp.RequestId);
            return Results.Ok(new HitlAnswerResult(granted?.Category, granted?.Root, refusal, granted?.Shape));
        });

        // The session's grants, for the chat card's access list.
        group.MapGet("{id}/grants", (string id, AgentProcessManager mgr) =>
        {
            var session = mgr.Get(id);
            return session is null
                ? Results.NotFound()
                : Results.Ok(session.Grants.List()
                    .Select(x => new ChatGrantDto(x.Category, x.Root, x.Shape)));
        });

        group.MapDelete("{id}/grants/{category}",
            (string id, string category, [FromQuery] string? shape, AgentProcessManager mgr) =>
        {
            var session = mgr.Get(id);
            if (session is null) return Results.NotFound();
            // Execute grants are revoked one shape at a time, so a missing shape gives 404. Other
            // categories are revoked as a whole.
            bool removed = string.Equals(category, "execute", StringComparison.OrdinalIgnoreCase)
                ? shape is not null && session.Grants.RevokeShape(shape)
                : session.Grants.Revoke(category);
            return removed ? Results.NoContent() : Results.NotFound();
        });

        group.MapGet("{id}/undo", (string id, AgentProcessManager mgr, AppUndoService undo, CancellationToken ct)
            => SessionEndpoints.UndoPreviewAsync(mgr.Get(id), undo, ct));

        // Backward switch, scoped to one App.
        group.MapPost("{id}/undo", ([FromBody] AppUndoDto dto, string id,
            AgentProcessManager mgr, AppUndoService undo, CancellationToken ct)
            => SessionEndpoints.UndoApplyAsync(mgr.Get(id), dto, undo, ct));

        // Working path + selected items for a running session; without one the
        // context is sent with the next message.
        group.MapPost("{id}/context",
            async (string id, [FromBody] ContextUpdateDto dto, AgentProcessManager mgr, CancellationToken ct) =>
        {
            var session = mgr.Get(id);
            // No live agent to take the update. The client is told that the context will go with
            // the next message instead.
            if (session is null || session.State == AgentSessionState.Ended)
                return Results.NotFound(new { error = "This chat has no running agent; its context is sent with the next message.", code = "no_live_agent" });

            await mgr.SendContextUpdateAsync(id, dto.WorkingPath, dto.SelectedItems, ct);
            return Results.Ok();
        });

        group.MapGet("{id}/history", async (string id, AgentProcessManager mgr,
            Microsoft.Extensions.Options.IOptions<ChannelOptions> channelOpts) =>
        {
            var session = mgr.Get(id);
            var transcriptFile = session?.TranscriptPath;
            // If the session is not live, or its path has no file, every channel is searched on
            // disk. This lets the history of an ended session still load.
            if (transcriptFile is null || !File.Exists(transcriptFile))
                transcriptFile = SessionFileReader.FindTranscriptAcrossChannels(
                    channelOpts.Value.ChannelsBasePath, id);

            if (transcriptFile is null || !File.Exists(transcriptFile))
                return Results.NotFound();

            var messages = new List<HistoryMessageDto>();
            await foreach (var msg in SessionFileReader.ReadHistoryAsync(transcriptFile))
                messages.Add(msg);

            return Results.Ok(messages);
        });

        // Single-session delete. Returns 204 on success.
        // Also deletes the on-disk session transcript AND
        // session-summary file so the delete is persistent (page refresh /
        // mcp restart no longer resurrects the chat).
        group.MapDelete("{id}", async (
            string id,
            AgentProcessManager mgr,
            Microsoft.Extensions.Options.IOptions<ChannelOptions> channelOpts) =>
        {
            // The session is terminated before its files are deleted, as in the bulk delete below.
            await mgr.TerminateAsync(id);

            await SessionFileReader.DeleteSessionFilesAsync(
                channelOpts.Value.ChannelsBasePath, id);

            return Results.NoContent();
        });

        // Bulk delete. Body: { "ids": ["a", "b", ...] }.
        // Used by the chat-history page's Clear Selected button + Select-All.
        group.MapDelete("bulk", async (
            HttpRequest request,
            AgentProcessManager mgr,
            Microsoft.Extensions.Options.IOptions<ChannelOptions> channelOpts) =>
        {
            var req = await request.ReadFromJsonAsync<BulkDeleteRequest>();
            // A missing body, missing ids or an empty array gives a 400.
            if (req?.Ids is null || req.Ids.Length == 0)
                return Results.BadRequest(new { error = "ids must be a non-empty array" });

            var channelsBase = channelOpts.Value.ChannelsBasePath;
            int deleted = 0;
            var skipped = new List<string>();
            foreach (var id in req.Ids)
            {
                // Terminate first so the SW drops its handle — delete fails if the
                // process or the process manager still hold the file.
                try { await mgr.TerminateAsync(id); } catch { /* already terminated is fine */ }
                var result = await SessionFileReader.DeleteSessionFilesAsync(channelsBase, id);
                // Ids whose files were not all removed are listed in skipped rather than failing
                // the request.
                if (result.FullyDeleted) deleted++;
                else skipped.Add(id);
            }
            return Results.Ok(new { deleted, skipped });
        });

        return app;
    }

    /// <summary>
    /// Read-only precheck shared by <c>undo_preview</c> and the service that
    /// applies it: no SW means nothing to put back.
    /// </summary>
    internal static async Task<IResult> UndoPreviewAsync(
        AgentSession? session, AppUndoService undo, CancellationToken ct)
    {
        // An ended session counts the same as a missing one.
        if (session is null || session.State == AgentSessionState.Ended)
            return Results.NotFound(new { error = "This chat has no running agent.", code = "no_live_agent" });

        var preview = await undo.PreviewAsync(
            session.FolderPath, session.TurnId, session.CreatedThisTurn.Keys, ct);
        return Results.Ok(new
        {
            turnId = preview.TurnId,
            apps = preview.Apps.Select(a => new
            {
                name = a.Name,
                files = a.Files.Select(f => new { name = f.Name, version = f.Version }),
                added = a.Added,
                page = a.Page,
            }),
            truncated = preview.Truncated,
        });
    }

    /// <summary>
    /// Applies the preview's own id to the agent the session is attached to.
    /// </summary>
    internal static async Task<IResult> UndoApplyAsync(
        AgentSession? session, AppUndoDto dto, AppUndoService undo, CancellationToken ct)
    {
        // Applying also needs a folder path, which the preview does not require.
        if (session is null || session.State == AgentSessionState.Ended ||
            string.IsNullOrWhiteSpace(session.FolderPath))
            return Results.NotFound(new { error = "This chat has no running agent.", code = "no_live_agent" });
        if (string.IsNullOrWhiteSpace(dto.TurnId) || string.IsNullOrWhiteSpace(dto.App))
            return Results.BadRequest(new { error = "Say which turn and which App.", code = "bad_request" });
        // Only the session's current turn can be undone. An older id gives a 409 stale_turn.
        if (!string.Equals(dto.TurnId, session.TurnId, StringComparison.Ordinal))
            return Results.Conflict(new { error = "That change is no longer the latest one in this chat.", code = "stale_turn" });

        var outcome = await undo.UndoAsync(
            session.FolderPath, dto.TurnId, dto.App, session.CreatedThisTurn.Keys,
            removeAdded: dto.RemoveAdded ?? false, ct);
        return Results.Ok(new
        {
            app = outcome.App,
            restored = outcome.Restored,
            removed = outcome.Removed,
            failed = outcome.Failed is { } f ? new { path = f.Path, code = f.Code, message = f.Message } : null,
            // Pages this turn made that this agent no longer owns.
            notReached = outcome.NotReached,
        });
    }

    /// <summary>
    /// Drops events left over from previous turns before a new prompt is sent.
    /// </summary>
    private static void DrainStaleEvents(AgentSession session)
    {
        // TryRead never waits, so only what is already buffered is dropped.
        while (session.Events.TryRead(out _)) { }
    }

    /// <summary>
    /// Empties a stream whose turn was cancelled, so the client reads a clean
    /// turn_end rather than the cancelled run's stale events. The wait is
    /// bounded well inside the client's stream watchdog.
    /// </summary>
    private static async Task DrainUntilTurnEndAsync(AgentSession session, CancellationToken ct)
    {
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The wait is bounded to 10 seconds even when the caller's token never fires.
        timeoutCts.CancelAfter(TimeSpan.FromSeconds(10));
        try
        {
            await foreach (var evt in session.Events.ReadAllAsync(timeoutCts.Token))
            {
                if (evt is TurnEndEvent) break;
            }
        }
        catch (OperationCanceledException)
        {
            // Nothing more arrived before the bound — the caller's own
            // cancellation still recovers the turn.
        }
    }

    /// <summary>
    /// The local model's warm-up banner, or <c>null</c> when there is no local model route.
    /// </summary>
    private static string? WarmupMessage(DalraDex.Rag.Services.LocalModelManager? manager) =>
        manager is null
            ? null
            : LocalModelWarmupMessage.Describe(
                manager.State, manager.IsWarming, manager.DownloadProgressPercent);

    /// <summary>
    /// Appends a `> ℹ️ ...` advisory block to canonical assistant text so the
    /// transcript persists the notice.
    /// </summary>
    internal static string AppendAddendum(string assistantText, string? addendum)
        => string.IsNullOrWhiteSpace(addendum)
            ? assistantText
            : assistantText + "\n\n> ℹ️ " + addendum;

    /// <summary>
    /// The model identity a turn reports: an explicitly requested model wins unless
    /// the turn actually ran on a named local model.
    /// </summary>
    internal static ModelIdentity? TurnModelIdentity(ModelIdentity? resolved, string? requestedModel)
    {
        // Example: resolved ("remote", "m1") with "m2" requested gives ("remote", "m2"). Resolved
        // ("local", "q1") with "m2" requested keeps ("local", "q1"). The auto sentinel or a blank
        // request keeps the resolved id.
        if (resolved is null) return null;
        var identity = resolved.Value;
        // A blank provider is reported as "unknown".
        var provider = string.IsNullOrWhiteSpace(identity.Provider) ? "unknown" : identity.Provider;
        var explicitRequest = !string.IsNullOrWhiteSpace(requestedModel)
            && !LocalAutoModelResolver.IsAutoSentinel(requestedModel);
        var ranLocal = string.Equals(provider, "local", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(identity.ModelId);
        var modelId = explicitRequest && !ranLocal ? requestedModel : identity.ModelId;
        // A blank model id is reported as null.
        return new ModelIdentity(provider, string.IsNullOrWhiteSpace(modelId) ? null : modelId);
    }

    /// <summary>
    /// The minutes are truncated, so a 2.5-minute timeout reads as 2.
    /// </summary>
    internal static string ModelSilentMessage =>
        $"No response from the model for {(int)ChatStreamGuard.DefaultTimeout.TotalMinutes} minutes — the turn was stopped. The model or its server may be unresponsive.";

    internal static string LocalModelSilentMessage =>
        $"The local model did not start answering within {(int)ChatStreamGuard.DefaultTimeout.TotalMinutes} minutes, so the turn was stopped. " +
        "A long request can take that long on this computer, and sending it again is often faster. " +
        "You can also choose a cloud model in Settings > AI.";

    internal static string LocalModelBusyMessage =>
        $"The local model was busy with another task for {(int)ChatStreamGuard.SlotWaitCeiling.TotalMinutes} minutes, so this chat was stopped. " +
        "Send it again when Filer's folder tasks are done, or choose a cloud model in Settings > AI.";

    /// <summary>
    /// What a turn's guard said, as the error event it ends the stream with.
    /// </summary>
    internal static MelnoTro.Host.Protocol.ErrorEvent GuardStopEvent(
        ChatStreamGuard.Stop verdict, string? warmupMessage,
        Func<string> toolBudgetMessage, bool localRoute = false) => verdict switch
        {
            ChatStreamGuard.Stop.SlotBusy => new ErrorEvent(LocalModelBusyMessage) { Code = "model_busy" },
            ChatStreamGuard.Stop.ToolBudget => new ErrorEvent(toolBudgetMessage()) { Code = "tool_budget" },
            _ when warmupMessage is not null => new ErrorEvent(warmupMessage) { Code = "model_preparing" },
            _ when localRoute => new ErrorEvent(LocalModelSilentMessage) { Code = "model_silent" },
            _ => new ErrorEvent(ModelSilentMessage) { Code = "model_silent" },
        };

    /// <summary>
    /// What the turn's deadline tells the screen when one tool call ran past its
    /// budget.
    /// </summary>
    internal static string ToolBudgetMessage(
        string? tool, Microsoft.Extensions.Logging.ILogger logger, string sessionId)
    {
        var minutes = (int)DalraDex.Wire.ToolCallWire.CallLimit.TotalMinutes;
        LogToolBudgetSpent(logger, sessionId, tool ?? "unknown", minutes, null);
        return $"One step of this reply ran for more than {minutes} minutes without finishing, so the reply was stopped. Try a smaller folder or a narrower request.";
    }

    /// <summary>
    /// Event id 4101 identifies this warning in the logs.
    /// </summary>
    private static readonly Action<Microsoft.Extensions.Logging.ILogger, string, string, int, Exception?> LogToolBudgetSpent =
        Microsoft.Extensions.Logging.LoggerMessage.Define<string, string, int>(
            Microsoft.Extensions.Logging.LogLevel.Warning,
            new Microsoft.Extensions.Logging.EventId(4101, nameof(LogToolBudgetSpent)),
            "Session {SessionId}: tool {Tool} ran past the {Minutes}-minute tool budget — the turn was stopped and cancelled");

    /// <summary>
    /// Starts one fresh SW for the session, re-sends its folder context and the
    /// turn's message. Null when any step throws while the request is still live.
    /// </summary>
    private static async Task<AgentSession?> TryRespawnOnceAsync(
        AgentProcessManager mgr,
        DalraDex.Mcp.WorkingAgent.AgentTree.WorkingAgentSettingsLoader settingsLoader,
        Microsoft.Extensions.Logging.ILoggerFactory loggerFactory,
        string sessionId, AgentSession dead, string content, string? model,
        TurnToolScope scope,
        Microsoft.Extensions.Logging.ILogger log, CancellationToken ct)
    {
        // The fresh agent reuses the session id. Context is sent before the message so the agent
        // has its folder when the turn starts. If the request is cancelled, the exception
        // propagates.
        try
        {
            var fresh = await SpawnChatSessionAsync(
                mgr, settingsLoader, loggerFactory,
                sessionId, dead.ChannelId, dead.FolderPath, "user_chat_respawn", ct);
            await mgr.SendContextUpdateAsync(sessionId, dead.FolderPath, selectedItems: null, ct);
            await mgr.SendMessageAsync(sessionId, content, model, scope, ct: ct);
            return fresh;
        }
        catch (Exception respawnEx) when (!ct.IsCancellationRequested)
        {
            log.LogWarning(respawnEx, "Respawn retry failed for session {SessionId}", sessionId);
            return null;
        }
    }

    /// <summary>
    /// Revives a session whose SW process has been reclaimed (lazy
    /// path). The session's transcript file still lives on disk under
    /// `{ChannelsBase}/{channelId}/sessions/{sessionId}.json` even when the
    /// process is gone — find it across channel directories, then go through
    /// the same spawn path that POST /api/sessions uses.
    ///
    /// Returns null when no transcript can be found (channel was deleted, or
    /// the id was never real).
    /// </summary>
    private static async Task<AgentSession?> TryReviveSessionAsync(
        string sessionId, string channelsBase, AgentProcessManager mgr,
        DalraDex.Mcp.WorkingAgent.AgentTree.WorkingAgentSettingsLoader settingsLoader,
        Microsoft.Extensions.Logging.ILoggerFactory loggerFactory,
        CancellationToken ct)
    {
        var foundTranscript = SessionFileReader.FindTranscriptAcrossChannels(channelsBase, sessionId);
        if (foundTranscript is null)
            return null;

        // channelId is the directory TWO levels up: .../{channelId}/sessions/{sessionId}.json
        var sessionsDir = Path.GetDirectoryName(foundTranscript);
        // Example: ".../c1/sessions/s1.json" gives the sessions directory ".../c1/sessions", and
        // from that "c1".
        var channelId = Path.GetFileName(Path.GetDirectoryName(sessionsDir));
        // The folder path comes from the session's metadata and may be null.
        var folderPath = SessionFileReader.ReadSessionMeta(sessionsDir, sessionId);

        var log = loggerFactory.CreateLogger("DalraDex.Mcp.Sessions");
        try
        {
            log.LogInformation("Reviving reclaimed session {SessionId} (channel={ChannelId}) — transcript found on disk", sessionId, channelId);

            // Resolve plugin scope_root + user_root so the lazy-
            // revived SW inherits the same plugins as the original spawn.
            var revived = await SpawnChatSessionAsync(
                mgr, settingsLoader, loggerFactory,
                sessionId, channelId, folderPath, "user_chat_revive", ct);

            // Re-prime the new SW with the folder context.
            await mgr.SendContextUpdateAsync(sessionId, folderPath, selectedItems: null, ct);

            return revived;
        }
        catch (Exception revEx) when (!ct.IsCancellationRequested)
        {
            log.LogWarning(revEx, "Revive failed for reclaimed session {SessionId}", sessionId);
            return null;
        }
    }

    /// <summary>
    /// One place a chat's SW is spawned, with the plugin scope a chat gets —
    /// resolved once here rather than at every call site that starts one.
    /// </summary>
    internal static async Task<AgentSession> SpawnChatSessionAsync(
        AgentProcessManager mgr,
        DalraDex.Mcp.WorkingAgent.AgentTree.WorkingAgentSettingsLoader settingsLoader,
        Microsoft.Extensions.Logging.ILoggerFactory loggerFactory,
        string sessionId, string channelId, string? folderPath,
        string triggerSource, CancellationToken ct)
    {
        // The plugin allow list is resolved on every spawn, from the folder path.
        var pluginAllowList = await ChatPluginScope.ResolveAsync(
            settingsLoader, folderPath, loggerFactory.CreateLogger("DalraDex.Mcp.Sessions"), ct);

        return await mgr.SpawnAsync(
            sessionId: sessionId, channelId: channelId,
            pluginAllowList: pluginAllowList,
            folderPath: folderPath, triggerSource: triggerSource,
            pinnedTools: DalraDex.Mcp.Tools.CapabilityTools.ChatPins,
            ct: ct);
    }

    /// <summary>
    /// Writes without a cancellation token, so the cancelled turn_end is still attempted after the
    /// request token has fired.
    /// </summary>
    private static async Task<IResult> WriteCancelledTurnSseAsync(HttpContext ctx)
    {
        ctx.Response.ContentType = "text/event-stream";
        ctx.Response.Headers.CacheControl = "no-cache";
        ctx.Response.Headers.Connection = "keep-alive";
        // Serialised as the base ServerEvent type, as WriteEventAsync does, so JsonOpts' resolver
        // decides the shape.
        var data = System.Text.Json.JsonSerializer.Serialize<ServerEvent>(
            new TurnEndEvent { StopReason = "cancelled" }, JsonOpts);
        await ctx.Response.WriteAsync($"event: turn_end\ndata: {data}\n\n");
        await ctx.Response.Body.FlushAsync();
        return Results.Empty;
    }

    private static async Task<IResult> WriteErrorTurnSseAsync(HttpContext ctx, string message)
    {
        ctx.Response.ContentType = "text/event-stream";
        ctx.Response.Headers.CacheControl = "no-cache";
        ctx.Response.Headers.Connection = "keep-alive";
        // An error frame is always followed by turn_end, so the client closes the turn.
        var errData = System.Text.Json.JsonSerializer.Serialize<ServerEvent>(new ErrorEvent(message), JsonOpts);
        await ctx.Response.WriteAsync($"event: error\ndata: {errData}\n\n");
        var turnEndData = System.Text.Json.JsonSerializer.Serialize<ServerEvent>(new TurnEndEvent(), JsonOpts);
        await ctx.Response.WriteAsync($"event: turn_end\ndata: {turnEndData}\n\n");
        await ctx.Response.Body.FlushAsync();
        return Results.Empty;
    }

    private sealed record BulkDeleteRequest(string[] Ids);

    /// <summary>
    /// Event name for SSE based on server event type.
    /// </summary>
    private static string GetEventName(ServerEvent evt) => evt switch
    {
        SessionStartedEvent => "session_started",
        TextDeltaEvent => "text_delta",
        AddendumEvent => "addendum",
        ThinkingDeltaEvent => "thinking_delta",
        ToolStartEvent => "tool_start",
        ToolEndEvent => "tool_end",
        HitlRequestEvent => "hitl_request",
        TurnEndEvent => "turn_end",
        ErrorEvent => "error",
        ReferenceEvent => "reference",
        ModelEvent => "model",
        LocalModelWaitEvent => "local_wait",
        TitleEvent => "title",
        FallbackServerEvent => "fallback",
        _ => "unknown",
    };
}
