/*
 * Maps the HTTP API under /api/agents that registers folder-watching agents, reads and writes each
 * agent's per-folder instructions and settings, manages its cron schedules, starts runs and
 * streams run events. Almost every per-agent route first loads the entry from WorkingAgentStore by
 * id and returns a 404 shape when it is absent. It then coordinates the store with
 * FolderWatcherService, AgentTriggerService, AgentSchedulerService, FolderChannelService and
 * DotFilerManager. Status changes are saved to the store before the watcher is started or stopped,
 * and manual or scheduled runs are started on background tasks and answered with 202. The helpers
 * at the bottom supply the fallback display name, error shapes, the instructions check used by the
 * list route, and the pending-file scan shared by the preview and run routes.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using DalraDex.Mcp.Channels;
using DalraDex.Mcp.Notifications;
using DalraDex.Mcp.Sessions;
using DalraDex.Mcp.WorkingAgent;
using DalraDex.Mcp.WorkingAgent.AgentTree;
using DalraDex.Mcp.WorkingAgent.CompiledRules;
using DalraDex.Wire;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using static DalraDex.Mcp.WorkingAgent.PendingTriggerScanner;

namespace DalraDex.Mcp.Endpoints;

/// <summary>
/// Holds only the route-mapping extension and its helpers; the only value shared between handlers
/// is the serializer options captured by the two stream routes.
/// </summary>
public static class WorkingAgentEndpoints
{
    /// <summary>
    /// Called once at startup and returns the same builder so calls can chain; each handler's
    /// service parameters are resolved per request by minimal-API binding.
    /// </summary>
    public static IEndpointRouteBuilder MapWorkingAgentEndpoints(this IEndpointRouteBuilder app)
    {
        // Every route below is relative to /api/agents, so "" is the group root and
        // "/notification-settings" resolves to /api/agents/notification-settings.
        var group = app.MapGroup("/api/agents");

        // Builds one list item per registered agent, loading each agent's settings concurrently
        // and falling back to defaults when they cannot be read, so a single broken folder does
        // not empty the list.
        group.MapGet("", async (WorkingAgentStore store, WorkingAgentSettingsLoader settingsLoader,
            CompiledRulesReader compiledRulesReader, CancellationToken ct) =>
        {
            var agents = await store.GetAllAgentsAsync(ct);
            // The global instructions file is read once per request and shared by every item
            // instead of once per agent.
            var globalMd = await DotFilerManager.ReadGlobalAgentsMdAsync(ct);
            // Task.WhenAll returns results in the order of the input tasks, so the list keeps the
            // store's agent order even though items finish in any order.
            var results = await System.Threading.Tasks.Task.WhenAll(agents.Select(async agent =>
            {
                AgentSettingsErrorDto? settingsError = null;
                string trustLevel;
                IReadOnlyList<string>? pluginAllowList;
                string? triggerToolScope;
                IReadOnlyList<string> skillAllowList;
                int disabledGuardRulesCount;
                try
                {
                    // Uses the resolved settings, unlike the settings GET route, which reads the
                    // raw file.
                    var resolved = await settingsLoader.LoadResolvedAsync(agent.FolderPath, true, null, ct);
                    triggerToolScope = resolved.Settings.TriggerToolScope;
                    // The stored level is normalized through TrustTierTable, so the list reports
                    // the tier's Id rather than the raw string found in the file.
                    trustLevel = TrustTierTable.Resolve(resolved.Settings.Trust.Level).Id;
                    pluginAllowList = resolved.Settings.PluginAllowList;
                    skillAllowList = resolved.Settings.SkillAllowList;
                    // A missing guard-rules section or a missing disabled list both count as zero.
                    disabledGuardRulesCount = resolved.Settings.GuardRules?.DisabledRules?.Count ?? 0;
                }
                catch (AgentSettingsUnreadableException ex)
                {
                    // "productive" is the fallback trust id in both catch branches.
                    trustLevel = "productive";
                    pluginAllowList = null;
                    skillAllowList = [];
                    disabledGuardRulesCount = 0;
                    triggerToolScope = null;
                    settingsError = SettingsErrorOf(ex);
                }
                catch
                {
                    trustLevel = "productive";
                    pluginAllowList = null;
                    skillAllowList = [];
                    disabledGuardRulesCount = 0;
                    triggerToolScope = null;
                }
                // The trigger tool scope is passed so unwritable rule outputs are judged against
                // it; after a settings failure the scope is null.
                var (instructionsPresent, unwritableRuleOutputs) = await InstructionsStateAsync(
                    agent.FolderPath, globalMd, triggerToolScope, compiledRulesReader);
                // DisplayName falls back to the full folder path here, not to the leaf name that
                // channel naming uses; FolderMissing is checked live on every listing.
                return new WorkingAgentListItemDto(
                    agent.Id, agent.FolderPath, agent.DisplayName ?? agent.FolderPath,
                    agent.Status, agent.CreatedAt, agent.LastTriggeredAt, agent.TotalRuns,
                    agent.SessionId, trustLevel, pluginAllowList,
                    disabledGuardRulesCount, FolderMissing: !Directory.Exists(agent.FolderPath),
                    instructionsPresent, unwritableRuleOutputs, settingsError,
                    skillAllowList);
            }));

            return Results.Ok(results);
        });

        // Activation is idempotent on the folder path: it validates the folder, initializes its
        // files, applies any supplied provisioning fields, and then either reuses the existing
        // entry or creates a new one.
        group.MapPost("", async ([FromBody] ActivateAgentRequest req, WorkingAgentStore store,
            FolderWatcherService watcherService, FolderChannelService folderChannels, CancellationToken ct) =>
        {
            // The folder check runs before anything touches the disk; a refusal returns its own
            // message and code.
            var refusal = AgentFolderAdmission.Check(req.FolderPath);
            if (refusal is not null)
                return Results.BadRequest(new { error = refusal.Message, code = refusal.Code });

            // Initialization runs for existing agents too, and its RootAgentsMdCollision flag is
            // reported in both the 200 and the 201 responses.
            var initResult = await DotFilerManager.InitializeAsync(req.FolderPath, ct);

            // Provisioning settings, written only when the caller supplied any.
            if (req.TrustLevel is not null || req.PluginAllowList is not null ||
                req.WatchDepth is not null)
            {
                // Read-modify-write, so fields the request leaves null keep the values already in
                // the file.
                var existingSettings = await DotFilerManager.ReadSettingsAsync(req.FolderPath, ct);
                if (req.TrustLevel is not null) existingSettings.Trust.Level = req.TrustLevel;
                if (req.PluginAllowList is not null) existingSettings.PluginAllowList = req.PluginAllowList;
                // A numeric depth maps to the stored string: for example 0 or 1 become "shallow"
                // and 2 or more become "recursive"; ScanPendingAsync compares "shallow"
                // case-insensitively.
                if (req.WatchDepth is not null) existingSettings.Watch.Depth = req.WatchDepth <= 1 ? "shallow" : "recursive";
                await DotFilerManager.WriteSettingsAsync(req.FolderPath, existingSettings, ct);
            }

            // Both tools expose a single `name` field; the store has no channel_name column
            // to keep them apart, and one consumer (Filerz) does both in one call.
            var channelName = string.IsNullOrWhiteSpace(req.DisplayName)
                ? FolderName(req.FolderPath) : req.DisplayName!;

            // Idempotent on folder_path: Activate means "make sure there is a Filer on
            // this folder", not "fail because there already is one".
            var existing = await store.GetAgentByPathAsync(req.FolderPath, ct);
            // No second row is created; the watcher is restarted only for Active or Error entries,
            // so a paused agent stays paused while its channel is still ensured.
            if (existing is not null)
            {
                // Error is included so re-activating an errored agent puts its folder back under
                // watch without clearing the Error status.
                if (existing.Status is WorkingAgentStatus.Active or WorkingAgentStatus.Error)
                    await watcherService.StartWatchingAsync(existing.Id, existing.FolderPath, ct);
                await folderChannels.TryEnsureAsync(existing.FolderPath, channelName, ct);
                // The existing entry is answered with 200 rather than 201, which lets the caller
                // tell a reuse from a creation.
                return Results.Ok(ActivateAgentResponseDto.From(existing, initResult.RootAgentsMdCollision));
            }

            // A new entry stores DisplayName exactly as sent, possibly null, while the channel
            // uses the computed channelName.
            var agent = new WorkingAgentEntry
            {
                FolderPath = req.FolderPath,
                DisplayName = req.DisplayName
            };

            // The entry's Id, read after the store has added it, is what the watcher, the Location
            // header and the response all use.
            await store.AddAgentAsync(agent, ct);
            await watcherService.StartWatchingAsync(agent.Id, req.FolderPath, ct);
            await folderChannels.TryEnsureAsync(req.FolderPath, channelName, ct);

            return Results.Created($"/api/agents/{agent.Id}",
                ActivateAgentResponseDto.From(agent, initResult.RootAgentsMdCollision));
        });

        // The literal "tree" segment takes precedence over the "{id}" routes in ASP.NET routing,
        // so it is never read as an agent id.
        group.MapGet("tree", async (
            [FromQuery] string? rootPath,
            [FromQuery] int? maxDepth,
            [FromQuery] bool? followSymlinks,
            [FromQuery] bool? pruneEmpty,
            AgentTreeDiscoveryService discovery,
            CancellationToken ct) =>
        {
            // An empty or whitespace-only root is rejected before discovery runs.
            if (string.IsNullOrWhiteSpace(rootPath))
                return Results.BadRequest(new { error = "rootPath query parameter is required" });

            // Defaults when the query omits them: a depth of 10, symlinks not followed, and empty
            // branches pruned.
            var options = new AgentTreeDiscoveryOptions
            {
                RootPath = rootPath,
                MaxDepth = maxDepth ?? 10,
                FollowSymlinks = followSymlinks ?? false,
                PruneEmpty = pruneEmpty ?? true,
            };

            // A null node means the root does not exist, which is answered with 404 echoing the
            // path that was requested.
            var node = await discovery.DiscoverAsync(options, ct);
            return node is not null
                ? Results.Ok(node)
                : Results.NotFound(new { error = $"rootPath does not exist: {rootPath}" });
        });

        // Returns the raw store entry, not the list DTO, so trust and settings fields are not
        // included.
        group.MapGet("{id}", async (string id, WorkingAgentStore store, CancellationToken ct) =>
        {
            var agent = await store.GetAgentAsync(id, ct);
            return agent is not null
                ? Results.Ok(agent)
                : FilerNotFound();
        });

        // Removal tears down in order: the folder channel, running executions, the watcher, open
        // event streams, the registry row, and finally direct messages tied to the folder.
        group.MapDelete("{id}", async (string id, WorkingAgentStore store,
            AgentTriggerService triggerService, FolderWatcherService watcherService,
            DirectMessages directMessages, FolderChannelService folderChannels, CancellationToken ct) =>
        {
            var agent = await store.GetAgentAsync(id, ct);
            // An unknown id returns 404 before any side effect takes place.
            if (agent is null) return FilerNotFound();

            await folderChannels.TryRemoveAsync(agent.FolderPath, ct);
            triggerService.CancelExecutionsForAgent(id);
            await watcherService.StopWatchingAsync(id);
            triggerService.CloseAgentStreams(id);
            await store.DeleteAgentAsync(id, ct);
            // Uses the folder path captured from the entry loaded before the row was deleted.
            await directMessages.ClearIfFolderAsync(agent.FolderPath, ct);
            return Results.NoContent();
        });

        // Pause saves the Paused status and then stops the watcher; unlike delete, it does not
        // cancel executions that are already running.
        group.MapPost("{id}/pause", async (string id, WorkingAgentStore store,
            FolderWatcherService watcherService, CancellationToken ct) =>
        {
            var agent = await store.GetAgentAsync(id, ct);
            if (agent is null)
                return FilerNotFound();

            agent.Status = WorkingAgentStatus.Paused;
            await store.UpdateAgentAsync(agent, ct);
            await watcherService.StopWatchingAsync(id);
            return Results.Ok(agent);
        });

        // Pending-trigger preview: counts the eligible files a run would queue,
        // without queuing anything, so Filerz can ask before it makes the call.
        group.MapGet("{id}/pending-files", async (string id, WorkingAgentStore store,
            CompiledRulesReader rulesReader, ILoggerFactory loggerFactory, CancellationToken ct) =>
        {
            var agent = await store.GetAgentAsync(id, ct);
            if (agent is null)
                return FilerNotFound();

            // The same scan backs the run route below, so the preview counts the files that a run
            // started now would queue.
            var pending = await ScanPendingAsync(agent, store, rulesReader, loggerFactory, ct);
            // Paths are reported relative to the agent folder with forward slashes, for example
            // /srv/r/a/b.txt under /srv/r becomes "a/b.txt"; canJudge and capped are passed
            // through from the scanner unchanged.
            return Results.Ok(new
            {
                canJudge = pending.CanJudge,
                count = pending.Files.Count,
                files = pending.Files.Select(f => Path.GetRelativePath(agent.FolderPath, f).Replace('\\', '/')),
                capped = pending.Capped
            });
        });

        // Queues a run over the pending files. 409 when the Filer is not running.
        group.MapPost("{id}/pending-files/run", async (string id, WorkingAgentStore store,
            CompiledRulesReader rulesReader, AgentTriggerService triggerService,
            ILoggerFactory loggerFactory, CancellationToken ct) =>
        {
            // Queues a run over the files the scanner finds now; it checks the agent's status
            // before doing any scan.
            var agent = await store.GetAgentAsync(id, ct);
            if (agent is null)
                return FilerNotFound();
            // Only Active agents may run, so both Paused and Error answer 409 with
            // filer_not_running.
            if (agent.Status != WorkingAgentStatus.Active)
                return Results.Conflict(new { error = "This Filer is not running. Resume it first, then run the files.", code = "filer_not_running" });

            // Scans again rather than reusing a preview, so the queued set can differ from what an
            // earlier preview showed.
            var pending = await ScanPendingAsync(agent, store, rulesReader, loggerFactory, ct);
            // An empty scan queues nothing and still answers 200 with queued 0.
            if (pending.Files.Count > 0)
                triggerService.StartPendingFiles(agent.Id, pending.Files);
            return Results.Ok(new { queued = pending.Files.Count, capped = pending.Capped });
        });

        // Resume sets Active from any status, Error included, without the status check that
        // clear-error applies.
        group.MapPost("{id}/resume", async (string id, WorkingAgentStore store,
            FolderWatcherService watcherService, CancellationToken ct) =>
        {
            var agent = await store.GetAgentAsync(id, ct);
            if (agent is null)
                return FilerNotFound();

            agent.Status = WorkingAgentStatus.Active;
            await store.UpdateAgentAsync(agent, ct);
            await watcherService.StartWatchingAsync(agent.Id, agent.FolderPath, ct);
            return Results.Ok(agent);
        });

        group.MapPost("{id}/clear-error", async (string id, WorkingAgentStore store,
            FolderWatcherService watcherService, CancellationToken ct) =>
        {
            var agent = await store.GetAgentAsync(id, ct);
            if (agent is null)
                return FilerNotFound();

            // Only an Error entry can be cleared; any other status answers 400 with
            // filer_not_in_error and changes nothing.
            if (agent.Status != WorkingAgentStatus.Error)
                return Results.BadRequest(new { error = "Agent is not in Error state", code = "filer_not_in_error" });

            // Clearing saves Active before the watcher restarts, matching the order used by
            // resume.
            agent.Status = WorkingAgentStatus.Active;
            await store.UpdateAgentAsync(agent, ct);
            await watcherService.StartWatchingAsync(agent.Id, agent.FolderPath, ct);
            return Results.Ok(agent);
        });

        // Repoints this Filer at a folder it has moved to. The original conversation is linked to
        // its folder and cannot be carried, so the next run reconstructs context from the memory
        // the agent wrote.
        group.MapPut("{id}/folder-path", async (string id, [FromBody] RelocateAgentFolderRequest req,
            WorkingAgentStore store, FolderWatcherService watcherService, DirectMessages directMessages,
            FolderChannelService folderChannels, CancellationToken ct) =>
        {
            var agent = await store.GetAgentAsync(id, ct);
            if (agent is null)
                return FilerNotFound();

            // Same unsafe-folder refusal as activation: this field is what the pipe keys on.
            var refusal = AgentFolderAdmission.Check(req.FolderPath);
            // An admission refusal stops the move before the store, the watcher or the messages
            // change.
            if (refusal is not null)
                return Results.BadRequest(new { error = refusal.Message, code = refusal.Code });

            // The folder may already be held by this same agent, so re-submitting its current path
            // is not treated as a conflict.
            var heldBy = await store.GetAgentByPathAsync(req.FolderPath, ct);
            if (heldBy is not null && heldBy.Id != id)
                return Results.Conflict(new { error = "Another agent is already registered on that folder.", code = "folder_already_registered" });

            // The target folder is initialized before the row points at it.
            await DotFilerManager.InitializeAsync(req.FolderPath, ct);

            // The old path is captured before it is overwritten, because moving the direct
            // messages needs both paths.
            var oldPath = agent.FolderPath;
            agent.FolderPath = req.FolderPath;
            await store.UpdateAgentAsync(agent, ct);
            // The messages follow the folder, not the registry row, so they are moved along with it.
            await directMessages.FollowMoveAsync(oldPath, req.FolderPath, ct);
            // The channel for the new path uses the display name, or the folder's leaf name when
            // the display name is blank.
            await folderChannels.TryEnsureAsync(req.FolderPath,
                string.IsNullOrWhiteSpace(agent.DisplayName) ? FolderName(req.FolderPath) : agent.DisplayName!, ct);

            // A paused agent stays unwatched after the move; Active and Error agents are watched
            // at the new path.
            if (agent.Status != WorkingAgentStatus.Paused)
                await watcherService.StartWatchingAsync(agent.Id, req.FolderPath, ct);

            return Results.Ok(agent);
        });

        group.MapPost("{id}/trigger", async (string id, WorkingAgentStore store,
            AgentTriggerService triggerService, CancellationToken ct) =>
        {
            var agent = await store.GetAgentAsync(id, ct);
            if (agent is null) return FilerNotFound();
            // A folder that is not on disk stops the run with 409 before anything is queued.
            var unavailable = FolderUnavailableResult(agent);
            if (unavailable is not null) return unavailable;

            // A manual trigger carries only the agent id and the current UTC time.
            var envelope = new TriggerEnvelope.Manual(id, DateTimeOffset.UtcNow);
            // Started without awaiting and without the request's token, so the run continues after
            // the response is sent; any exception it throws is not observed here.
            _ = Task.Run(() => triggerService.HandleTriggerAsync(envelope));

            // 202 means only that the run was handed off, not that it started or succeeded.
            return Results.Accepted();
        });

        group.MapGet("{id}/agents-md", async (string id, WorkingAgentStore store, CancellationToken ct) =>
        {
            var agent = await store.GetAgentAsync(id, ct);
            if (agent is null)
                return FilerNotFound();

            // Reads the agent's own instructions file from its folder; the global file is not
            // merged into this response.
            var content = await DotFilerManager.ReadAgentsMdAsync(agent.FolderPath, ct);
            return Results.Ok(new { content });
        });

        // Rule runner: the folder's compiled rules, so the GUI renders them over
        // the same parsed view the dispatcher acts on.
        group.MapGet("{id}/compiled-rules", async (string id, WorkingAgentStore store,
            CompiledRulesReader compiledRulesReader, CancellationToken ct) =>
        {
            var agent = await store.GetAgentAsync(id, ct);
            if (agent is null)
                return FilerNotFound();

            // A null result from TryLoad is answered with 204, so "no compiled rules" is not
            // treated as an error.
            var document = compiledRulesReader.TryLoad(agent.FolderPath);
            return document is not null ? Results.Ok(document) : Results.NoContent();
        });

        // Why the folder's compiled rules look the way they do: which compile ran last, whether it
        // stood, and on which source. Absent until a compile has run for this folder.
        group.MapGet("{id}/compile-status", async (string id, WorkingAgentStore store,
            RuleCompileStatusRegistry registry, CancellationToken ct) =>
        {
            var agent = await store.GetAgentAsync(id, ct);
            if (agent is null)
                return FilerNotFound();

            // The registry is keyed by folder path, so a status is only found under the path the
            // agent currently has.
            var status = registry.TryGet(agent.FolderPath);
            return status is not null
                ? Results.Ok(new { outcome = status.Outcome.ToString(), sourceHash = status.SourceHash, at = status.At, reason = status.Reason })
                : Results.NoContent();
        });

        group.MapPut("{id}/agents-md", async (string id, [FromBody] SetAgentsMdRequest req,
            WorkingAgentStore store, CancellationToken ct) =>
        {
            var agent = await store.GetAgentAsync(id, ct);
            if (agent is null)
                return FilerNotFound();

            // The content is written exactly as sent, with no validation in this handler.
            await DotFilerManager.WriteAgentsMdAsync(agent.FolderPath, req.Content, ct);
            return Results.Ok();
        });

        // Reads the file alone, un-resolved: settings.json is the user's own, so a violating bound
        // has to stay visible here rather than being written away.
        group.MapGet("{id}/settings", async (string id, WorkingAgentStore store, CancellationToken ct) =>
        {
            var agent = await store.GetAgentAsync(id, ct);
            if (agent is null)
                return FilerNotFound();

            AgentSettingsDto settings;
            try
            {
                // Only JSON parse failures are turned into a 409 with the Parse kind; any other
                // exception from the read propagates.
                settings = await DotFilerManager.ReadSettingsAsync(agent.FolderPath, ct);
            }
            catch (JsonException ex)
            {
                // The path reported to the client is built here from the folder, the .filer
                // directory and settings.json.
                var unreadablePath = Path.Combine(agent.FolderPath, ".filer", "settings.json");
                return Results.Json(
                    new AgentSettingsErrorDto(unreadablePath, AgentSettingsUnreadableKind.Parse.ToString(),
                        "The settings file is not valid JSON: " + ex.Message),
                    statusCode: StatusCodes.Status409Conflict);
            }
            // Trust is normalized to the tier id and the tier is applied only to the object
            // returned; nothing is written back to the file.
            settings.Trust.Level = TrustTierTable.Resolve(settings.Trust.Level).Id;
            settings.Trust.ApplyTier();
            // The Compact form never names a tool-scope bound, so this returns nothing about policy
            // the caller is not meant to see (agent-config-vocabulary).
            return Results.Json(settings, AgentSettingsJson.Compact);
        });

        // Replaces the folder's settings after validating the body field by field, and rejects the
        // whole save at the first invalid value, before anything is written.
        group.MapPut("{id}/settings", async (string id, HttpContext http, WorkingAgentStore store,
            FolderWatcherService watcherService, CommandAllowList commandAllow, CancellationToken ct) =>
        {
            var agent = await store.GetAgentAsync(id, ct);
            if (agent is null)
                return FilerNotFound();

            SetSettingsRequest? req;
            try
            {
                // The body is read by hand instead of bound with [FromBody], so the
                // AgentSettingsJson.Request options apply and a JsonException can become a 400
                // that names the offending JSON path from ex.Path.
                req = await http.Request.ReadFromJsonAsync<SetSettingsRequest>(AgentSettingsJson.Request, ct);
            }
            catch (JsonException ex)
            {
                return Results.BadRequest(new
                {
                    error = "Unrecognized or malformed settings field.",
                    code = "settings_invalid",
                    field = ex.Path,
                });
            }

            // A null body and a body without a settings object both get the same 400.
            if (req?.Settings is null)
                return Results.BadRequest(new { error = "Request body must carry a settings object.", code = "settings_invalid" });

            if (req.Settings.TriggerToolScope is { } toolScope)
            {
                // The scope is parsed only to validate it; the parsed value is discarded, and an
                // ArgumentException becomes a 400 pointing at trigger_tool_scope.
                try { TurnToolScope.Parse(toolScope, null, null); }
                catch (ArgumentException ex)
                {
                    return Results.BadRequest(new { error = ex.Message, code = "settings_invalid", field = "$.settings.trigger_tool_scope" });
                }
            }

            // Only the first out-of-range watch value is reported, with the field name the
            // validator supplies.
            if (req.Settings.Watch.FirstOutOfRange() is { } outOfRange)
                return Results.BadRequest(new { error = outOfRange.Message, code = "settings_invalid", field = outOfRange.Field });

            // Re-checked here, not only at GUI activation: the GUI gate is bypassable, but a
            // stored list stays unfiltered at turn start, so the write is where the filter
            // must hold.
            if (req.Settings.Trust.AllowedCommands is { } submitted)
            {
                // The first command that is not listable rejects the entire save, so no part of
                // the list is stored.
                var unlistable = submitted.FirstOrDefault(c => !CommandAllowList.IsListable(c));
                if (unlistable is not null)
                    return Results.BadRequest(new
                    {
                        error = "That is not a command Filer can allow for a folder.",
                        code = "settings_invalid",
                        field = "$.settings.trust.allowed_commands",
                    });
            }

            // The submitted settings replace the file whole, unlike activation's
            // read-modify-write, so any field the body omits is not carried over from the old
            // file.
            await DotFilerManager.WriteSettingsAsync(agent.FolderPath, req.Settings, ct);
            // A save is how the owner marks their own repo trusted, so growth it wrote is not
            // withheld on their next launch.
            commandAllow.Confirm(agent.FolderPath, req.Settings.Trust.AllowedCommands);
            // Active and Error agents are watched again after the write; paused agents are left
            // unwatched.
            if (agent.Status != WorkingAgentStatus.Paused)
                await watcherService.StartWatchingAsync(agent.Id, agent.FolderPath, ct);
            return Results.Ok();
        });

        group.MapGet("{id}/guard-rules", async (string id, WorkingAgentStore store, CancellationToken ct) =>
        {
            var agent = await store.GetAgentAsync(id, ct);
            if (agent is null) return FilerNotFound();

            // Reads the raw file, so the disabled list is the one the user actually stored.
            var settings = await DotFilerManager.ReadSettingsAsync(agent.FolderPath, ct);
            // SwitchedOff works out the effective disabled set from the stored ids, and that set
            // is used both to mark the catalog and as the response's disabled list.
            var disabled = GuardRuleCatalog.SwitchedOff(settings.GuardRules?.DisabledRules ?? []);
            var rules = GuardRuleCatalog.WithDisabledState(disabled);
            return Results.Ok(new GuardRulesStatusDto(rules, disabled));
        });

        group.MapPut("{id}/guard-rules", async (string id, [FromBody] UpdateGuardRulesRequest req,
            WorkingAgentStore store, CancellationToken ct) =>
        {
            var agent = await store.GetAgentAsync(id, ct);
            if (agent is null) return FilerNotFound();

            // Every submitted id must be in the catalog; all unknown ids are listed together in a
            // single 400.
            var unknown = req.DisabledRules.Where(r => !GuardRuleCatalog.ValidIds.Contains(r)).ToList();
            if (unknown.Count > 0)
                return Results.BadRequest(new { error = $"Unknown rule IDs: {string.Join(", ", unknown)}" });

            // An always-on rule must never reach disabled_rules: ~/.filer/ is a host path the
            // protected segment does not recognise, so without this check the client and a
            // hand-edited settings.json could turn the exfiltration check off entirely.
            var alwaysOn = GuardRuleCatalog.All.Where(r => GuardRuleIds.AlwaysOn.Contains(r.Id)
                                                        && req.DisabledRules.Contains(r.Id, StringComparer.OrdinalIgnoreCase)).ToList();
            // The message quotes the names of all the always-on rules that were submitted, joined
            // by commas.
            if (alwaysOn.Count > 0)
                return Results.BadRequest(new { error = $"{string.Join(", ", alwaysOn.Select(r => $"\"{r.Name}\""))} is always on and cannot be turned off.", code = "guard_rule_always_on" });

            // Reads un-resolved: this is a plain setter, and re-resolving here would pin the trust
            // band visible to the agent into the file.
            var settings = await DotFilerManager.ReadSettingsAsync(agent.FolderPath, ct);
            // A settings file without a guard-rules section gets one created before the list is
            // set.
            settings.GuardRules ??= new GuardRulesSettings();
            // The list is replaced whole, so sending an empty list turns every rule back on.
            settings.GuardRules.DisabledRules = req.DisabledRules;
            await DotFilerManager.WriteSettingsAsync(agent.FolderPath, settings, ct);
            return Results.Ok();
        });

        group.MapGet("{id}/schedules", async (string id, WorkingAgentStore store,
            AgentSchedulerService schedulerService, CancellationToken ct) =>
        {
            var agent = await store.GetAgentAsync(id, ct);
            if (agent is null)
                return FilerNotFound();

            // Each stored schedule is returned together with its next run time, which the
            // scheduler service computes.
            var schedules = await store.GetSchedulesByAgentAsync(id, ct);
            return Results.Ok(schedules.Select(schedulerService.WithNextRun).ToList());
        });

        group.MapPost("{id}/schedules", async (string id, [FromBody] AddScheduleRequest req,
            WorkingAgentStore store, AgentSchedulerService schedulerService, CancellationToken ct) =>
        {
            var agent = await store.GetAgentAsync(id, ct);
            if (agent is null)
                return FilerNotFound();

            // An invalid cron expression is rejected before anything is stored, with the
            // validator's own message.
            if (!AgentSchedulerService.IsValidCronExpression(req.CronExpression, out var cronError))
                return Results.BadRequest(new { error = ScheduleMessages.InvalidCron(cronError) });

            var schedule = new AgentScheduleEntry
            {
                AgentId = id,
                Name = req.Name,
                CronExpression = req.CronExpression,
                Description = req.Description,
                Enabled = req.Enabled,
                Prompt = req.Prompt
            };

            // A schedule is stored first and registered with the scheduler only when enabled, so a
            // disabled schedule exists in the store without a job.
            await store.AddScheduleAsync(schedule, ct);
            if (schedule.Enabled)
                schedulerService.Register(schedule);

            return Results.Created($"/api/agents/{id}/schedules/{schedule.Id}",
                schedulerService.WithNextRun(schedule));
        });

        group.MapPut("{id}/schedules/{sid}", async (string id, string sid,
            [FromBody] UpdateScheduleRequest req, WorkingAgentStore store,
            AgentSchedulerService schedulerService, CancellationToken ct) =>
        {
            var agent = await store.GetAgentAsync(id, ct);
            if (agent is null)
                return FilerNotFound();

            var schedule = await store.GetScheduleAsync(sid, ct);
            // A schedule that exists under another agent answers 404, the same as one that does
            // not exist.
            if (schedule is null || schedule.AgentId != id)
                return ScheduleNotFound();

            // The cron is validated only when the request supplies one; otherwise the stored
            // expression is kept.
            if (req.CronExpression is not null &&
                !AgentSchedulerService.IsValidCronExpression(req.CronExpression, out var cronError))
                return Results.BadRequest(new { error = ScheduleMessages.InvalidCron(cronError) });

            // The previous enabled state is captured before the fields change, because the
            // unregister step below depends on it.
            var wasEnabled = schedule.Enabled;

            // Null fields keep their stored values; Enabled is nullable, so false can be set
            // explicitly.
            if (req.Name is not null) schedule.Name = req.Name;
            if (req.CronExpression is not null) schedule.CronExpression = req.CronExpression;
            if (req.Description is not null) schedule.Description = req.Description;
            if (req.Enabled is not null) schedule.Enabled = req.Enabled.Value;
            if (req.Prompt is not null) schedule.Prompt = req.Prompt;

            // The updated schedule is saved to the store before the scheduler's jobs are adjusted.
            await store.UpdateScheduleAsync(schedule, ct);

            // Both branches keyed on sid: an id-keyed unregister skips an enabled schedule left in
            // the dictionary under its old key, and re-registering appends a duplicate job.
            if (wasEnabled)
                schedulerService.Unregister(sid);

            if (schedule.Enabled)
                schedulerService.Register(schedule);

            return Results.Ok(schedulerService.WithNextRun(schedule));
        });

        group.MapDelete("{id}/schedules/{sid}", async (string id, string sid,
            WorkingAgentStore store, AgentSchedulerService schedulerService, CancellationToken ct) =>
        {
            var agent = await store.GetAgentAsync(id, ct);
            if (agent is null)
                return FilerNotFound();

            var schedule = await store.GetScheduleAsync(sid, ct);
            if (schedule is null || schedule.AgentId != id)
                return ScheduleNotFound();

            // Unregister is called even for a disabled schedule, before the row is deleted.
            schedulerService.Unregister(sid);
            await store.DeleteScheduleAsync(sid, ct);
            return Results.NoContent();
        });

        group.MapPost("{id}/schedules/{sid}/run", async (string id, string sid,
            WorkingAgentStore store, AgentSchedulerService schedulerService, CancellationToken ct) =>
        {
            var agent = await store.GetAgentAsync(id, ct);
            if (agent is null)
                return FilerNotFound();

            var schedule = await store.GetScheduleAsync(sid, ct);
            if (schedule is null || schedule.AgentId != id)
                return ScheduleNotFound();

            // The folder check runs only after the schedule is confirmed to belong to this agent,
            // so a missing schedule is reported first.
            var unavailable = FolderUnavailableResult(agent);
            if (unavailable is not null) return unavailable;

            // Runs the schedule by its id in the background, not awaited and not tied to the
            // request token.
            _ = Task.Run(() => schedulerService.RunNowAsync(sid));

            return Results.Accepted();
        });

        group.MapGet("{id}/executions", async (string id, [FromQuery] int? limit,
            [FromQuery] int? offset, WorkingAgentStore store, CancellationToken ct) =>
        {
            var agent = await store.GetAgentAsync(id, ct);
            if (agent is null)
                return FilerNotFound();

            // Defaults to the first 50 executions; limit and offset are passed to the store as
            // given, without range checks.
            var executions = await store.GetExecutionsByAgentAsync(id, limit ?? 50, offset ?? 0, ct);
            return Results.Ok(executions);
        });

        // Visibility item 4.1: resolve a pending filer_approve_dangerous call from the GUI. The
        // verdict is recorded and echoed to Filerz over its channel; this endpoint does no LLM work.
        group.MapPost("{id}/hitl/{requestId}", (string id, string requestId,
            [FromBody] AgentHitlResponseDto body, AgentTriggerService triggerService) =>
        {
            // No agent lookup is done; RespondHitl alone decides whether a request with this pair
            // of ids is waiting, and false becomes a 404.
            var resolved = triggerService.RespondHitl(id, requestId, body.Approved, body.Reason);
            return resolved
                ? Results.Ok()
                : Results.NotFound(new { error = "No approval request with this id is waiting.", code = "approval_not_pending" });
        });

        // SSE serializer options shared by the global and the per-agent execution streams
        var sseJsonOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };

        // Global event stream: it sends a snapshot of running agents first and then every event
        // the trigger service publishes, until the client leaves or the host stops.
        group.MapGet("events/live", async (
            AgentTriggerService triggerService,
            IHostApplicationLifetime lifetime,
            HttpContext ctx,
            CancellationToken ct) =>
        {
            // The headers must be set before the first write, which starts the response.
            ctx.Response.ContentType = "text/event-stream";
            ctx.Response.Headers.CacheControl = "no-cache";
            ctx.Response.Headers.Connection = "keep-alive";

            // The linked token ends the loop either when the client disconnects or when the
            // application begins stopping.
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, lifetime.ApplicationStopping);
            // The returned token identifies this subscription for the Unsubscribe call in finally.
            var (token, stream) = triggerService.SubscribeGlobal(linkedCts.Token);
            try
            {
                // Client filters by mismatch so restart doesn't need event replay.
                var runningPayload = JsonSerializer.Serialize(new
                {
                    type = "running",
                    runningAgentIds = triggerService.RunningAgentIds(),
                    serverStartedAt = DateTimeOffset.UtcNow
                }, sseJsonOptions);
                // Each frame is "event: name", then "data: json", then a blank line that ends the
                // event; the snapshot carries the current UTC time alongside the running ids.
                await ctx.Response.WriteAsync($"event: running\ndata: {runningPayload}\n\n", linkedCts.Token);
                await ctx.Response.Body.FlushAsync(linkedCts.Token);

                // The loop ends when the stream completes or the linked token is cancelled.
                await foreach (var evt in stream)
                {
                    // The camel-case options shape every event's JSON, and evt.Type supplies the
                    // event name the client listens for.
                    var json = JsonSerializer.Serialize(evt, sseJsonOptions);
                    await ctx.Response.WriteAsync($"event: {evt.Type}\ndata: {json}\n\n", linkedCts.Token);
                    await ctx.Response.Body.FlushAsync(linkedCts.Token);
                }
            }
            catch (OperationCanceledException) { }
            finally
            {
                // Runs on every exit, whether normal, cancelled or failed, so the subscription
                // never outlives the connection.
                triggerService.Unsubscribe(token);
            }
        });

        // Per-agent execution stream: unlike the global stream it sends no initial snapshot and
        // does no agent lookup, so an unknown id simply subscribes.
        group.MapGet("{id}/executions/live", async (string id, AgentTriggerService triggerService,
            IHostApplicationLifetime lifetime, HttpContext ctx, CancellationToken ct) =>
        {
            ctx.Response.ContentType = "text/event-stream";
            ctx.Response.Headers.CacheControl = "no-cache";
            ctx.Response.Headers.Connection = "keep-alive";

            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, lifetime.ApplicationStopping);
            // The subscription is scoped to this agent id, and the same linked token stops it on
            // disconnect or shutdown.
            var (token, stream) = triggerService.SubscribeExecutionEvents(id, linkedCts.Token);
            try
            {
                await foreach (var evt in stream)
                {
                    var json = JsonSerializer.Serialize(evt, sseJsonOptions);
                    await ctx.Response.WriteAsync($"event: {evt.Type}\ndata: {json}\n\n", linkedCts.Token);
                    await ctx.Response.Body.FlushAsync(linkedCts.Token);
                }
            }
            catch (OperationCanceledException) { }
            finally
            {
                // Unsubscribes in finally for the same reason as the global stream.
                triggerService.Unsubscribe(token);
            }
        });

        // The literal route takes precedence over "{id}", so "notification-settings" is never read
        // as an agent id.
        group.MapGet("/notification-settings", async (NotificationSettingsStore settingsStore, CancellationToken ct) =>
        {
            var settings = await settingsStore.ReadAsync(ct);
            return Results.Ok(settings);
        });

        group.MapPut("/notification-settings", async (NotificationSettings body, NotificationSettingsStore settingsStore, CancellationToken ct) =>
        {
            // The body is stored as sent, with no validation in this handler.
            await settingsStore.WriteAsync(body, ct);
            return Results.Ok();
        });

        return app;
    }

    /// <summary>
    /// The display name a folder gets when nothing names it: its last path segment, or the
    /// path itself when it has none.
    /// </summary>
    internal static string FolderName(string folderPath)
    {
        // Trailing separators are trimmed first, so "/home/u/docs/" yields "docs"; for "/" the
        // trimmed path is empty, the leaf is empty, and "/" itself is returned.
        var trimmed = folderPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var leaf = Path.GetFileName(trimmed);
        return string.IsNullOrEmpty(leaf) ? folderPath : leaf;
    }

    /// <summary>Translates the read path's typed failure into the wire shape the client branches on.</summary>
    internal static AgentSettingsErrorDto SettingsErrorOf(AgentSettingsUnreadableException ex)
    {
        // Read and Parse have their own messages; any other kind falls through to the wrong-type
        // message.
        var summary = ex.Kind switch
        {
            AgentSettingsUnreadableKind.Read => "The settings file could not be opened.",
            AgentSettingsUnreadableKind.Parse => "The settings file is not valid JSON.",
            _ => "A value in the settings file has the wrong type.",
        };
        // The kind is sent as its enum name, which is the value the client branches on.
        return new AgentSettingsErrorDto(ex.SettingsPath, ex.Kind.ToString(), summary);
    }

    /// <summary>
    /// One fixed 404 shape with the filer_not_found code is used by every per-agent route.
    /// </summary>
    private static IResult FilerNotFound() =>
        Results.NotFound(new { error = "No Filer is registered with this id.", code = "filer_not_found" });

    /// <summary>
    /// Used when a schedule is missing or belongs to another agent, so the two cases cannot be told
    /// apart.
    /// </summary>
    private static IResult ScheduleNotFound() =>
        Results.NotFound(new { error = "No schedule with this id belongs to this Filer.", code = "schedule_not_found" });

    /// <summary>
    /// A run cannot reach a folder that is not on disk (an external or unmounted drive), so the
    /// request is refused up front.
    /// </summary>
    private static IResult? FolderUnavailableResult(WorkingAgentEntry agent) =>
        Directory.Exists(agent.FolderPath)
            ? null
            : Results.Json(
                new { error = "This agent's folder is not available right now, so there is nothing to run against." },
                statusCode: StatusCodes.Status409Conflict);

    /// <summary>
    /// Returns whether any autonomous instructions exist for the folder, and which rule outputs the
    /// given tool scope cannot write, both judged from the same compiled rules.
    /// </summary>
    private static async Task<(bool, IReadOnlyList<string>)> InstructionsStateAsync(
        string folderPath, string? globalMd, string? triggerToolScope, CompiledRulesReader compiledRulesReader)
    {
        string? agentsMd = null;
        // The agent's instructions file is read only when DotFilerManager reports the folder's
        // files exist; otherwise it counts as absent.
        if (DotFilerManager.Exists(folderPath))
        {
            // IO and access errors count as a missing file; other exceptions propagate to the
            // caller.
            try { agentsMd = await DotFilerManager.ReadAgentsMdAsync(folderPath); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { agentsMd = null; }
        }

        var compiledRules = compiledRulesReader.TryLoad(folderPath);
        // Global instructions, the agent's own instructions and compiled rules all feed the same
        // check the trigger service uses.
        return (AgentTriggerService.HasAutonomousInstructions(globalMd, agentsMd, compiledRules),
            AgentTriggerService.UnwritableRuleOutputsOf(triggerToolScope, compiledRules));
    }

    /// <summary>
    /// Loads the watch settings and compiled rules and hands them to the scanner; when the folder
    /// has no usable rules it also supplies the agent's past file-change runs.
    /// </summary>
    private static async Task<PendingTriggerScanner.Result> ScanPendingAsync(
        WorkingAgentEntry agent, WorkingAgentStore store, CompiledRulesReader rulesReader,
        ILoggerFactory loggerFactory, CancellationToken ct)
    {
        // Reads the raw settings file; an exception here propagates to the calling route.
        var settings = await DotFilerManager.ReadSettingsAsync(agent.FolderPath, ct);
        RuleLessHistory? ruleLess = null;
        var rules = rulesReader.TryLoad(agent.FolderPath);
        // A missing rules file and a file whose rule list is empty both take the rule-less path.
        if (rules is null || rules.Rules is not { Count: > 0 })
        {
            var global = await DotFilerManager.ReadGlobalAgentsMdAsync(ct);
            // The tool scope is passed as null because only the instructions flag is used.
            var (hasInstructions, _) = await InstructionsStateAsync(agent.FolderPath, global, null, rulesReader);
            // Past file-change executions are loaded only when instructions exist; otherwise the
            // history is empty.
            var history = hasInstructions
                ? await store.GetFileChangeExecutionsAsync(agent.Id, ct)
                : (IReadOnlyList<AgentExecutionEntry>)[];
            ruleLess = new RuleLessHistory(hasInstructions, history);
        }
        // Ignore patterns default to an empty list, and the scan is recursive unless the depth is
        // "shallow" in any letter case, so a null depth scans recursively; ruleLess stays null
        // when compiled rules exist.
        return await PendingTriggerScanner.ScanAsync(
            agent, rulesReader, settings.Watch.IgnorePatterns ?? [],
            !string.Equals(settings.Watch.Depth, "shallow", StringComparison.OrdinalIgnoreCase),
            loggerFactory.CreateLogger("PendingTriggerScanner"), ct, ruleLess);
    }
}
