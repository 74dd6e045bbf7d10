/*
 * Maps the HTTP routes under /api/plugins/runtime that front the plugin runtime supervisor: status
 * snapshots, tool listing and calls, plugin commands, setting actions, settings storage, a
 * one-time secret import, reloads, a notification stream and hook raising. The tool, command,
 * setting-action and view-data routes check IsConfigured first and translate failures the same
 * way. InvalidOperationException or IOException becomes a 503 carrying RuntimeUnavailableCode. A
 * JsonRpcException becomes a 502 that keeps the plugin's error code. Plugin results go out as raw
 * JSON text, or the literal "null" when the runtime returns nothing.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using DalraDex.Mcp.Plugins.Runtime;
using DalraDex.Mcp.Sessions;
using DalraDex.Rag.Processes;
using Microsoft.Extensions.Hosting;

namespace DalraDex.Mcp.Endpoints;

public static class PluginRuntimeEndpoints
{
    // Stable machine code for "the runtime cannot serve right now" — plugin
    // endpoints return this as a 503.
    internal const string RuntimeUnavailableCode = "plugin_runtime_unavailable";

    public static IEndpointRouteBuilder MapPluginRuntimeEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api/plugins/runtime");

        // This route has no IsConfigured check, so the status snapshot is served even when the
        // runtime is unconfigured.
        group.MapGet("", (PluginRuntimeSupervisor runtime) => Results.Ok(runtime.Snapshot()));

        group.MapGet("tools", async (PluginRuntimeSupervisor runtime, CancellationToken ct) =>
        {
            if (!runtime.IsConfigured)
                return RuntimeUnavailable("the plugin runtime is not configured");
            try
            {
                var tools = await runtime.ListToolsAsync(ct);
                // The list is wrapped with its count, for example { count: 2, tools: [...] } for
                // two tools.
                return Results.Ok(new { count = tools.Count, tools });
            }
            catch (Exception ex) when (RuntimeGone(ex))
            {
                return RuntimeUnavailable(ex.Message);
            }
        });

        group.MapGet("secrets", (PluginRuntimeSupervisor runtime) =>
            Results.Ok(new { migrated = runtime.Settings.SecretsMigrated }));

        group.MapPost("secrets/migrate",
            async (JsonObject body, PluginRuntimeSupervisor runtime, CancellationToken ct) =>
            {
                // Ordinal comparison keeps keys that differ only by case as separate secrets.
                var secrets = new Dictionary<string, string>(StringComparer.Ordinal);
                // A missing body or a "secrets" value that is not an object leaves the map empty,
                // and it is still handed to ImportSecretsOnce; non-string values are skipped, so
                // {"a":"x","b":3} yields only a.
                if (body?["secrets"] is JsonObject map)
                    foreach (var (key, node) in map)
                        if (node is JsonValue jv && jv.TryGetValue<string>(out var value))
                            secrets[key] = value;
                // ImportSecretsOnce returns a negative number once migration has already happened,
                // which becomes the 409 below; otherwise it returns the count of credentials
                // imported.
                var imported = runtime.Settings.ImportSecretsOnce(secrets);
                if (imported < 0)
                    return Results.Json(new { error = "plugin secrets were already migrated", alreadyMigrated = true }, statusCode: StatusCodes.Status409Conflict);
                // Reload the runtime so it picks up the imported values.
                if (runtime.IsConfigured && imported > 0)
                    await runtime.ReloadAsync(ct);
                // credentials is the count ImportSecretsOnce reported, while secretKeys is the
                // number of string entries received; the two can differ.
                return Results.Ok(new { imported = true, credentials = imported, secretKeys = secrets.Count });
            });

        group.MapPost("reload",
            async (PluginRuntimeSupervisor runtime, PluginManagerJobs jobs, CancellationToken ct) =>
            {
                if (!runtime.IsConfigured)
                    return RuntimeUnavailable("the plugin runtime is not configured");
                // The reload goes through PluginManagerJobs rather than the supervisor directly,
                // and the 202 carries a snapshot taken after that call returns.
                await jobs.ReloadAsync(ct);
                return Results.Accepted(value: runtime.Snapshot());
            });

        group.MapGet("events", async (HttpContext ctx, PluginRuntimeSupervisor runtime, IHostApplicationLifetime lifetime) =>
        {
            // Server-Sent Events of runtime notifications. Shutdown ends the
            // stream; each frame is flushed and the subscription is released
            // in finally.
            ctx.Response.ContentType = "text/event-stream";
            ctx.Response.Headers.CacheControl = "no-cache";
            ctx.Response.Headers.Connection = "keep-alive";
            // Linking the two tokens lets either a client disconnect or application shutdown end
            // the pump.
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ctx.RequestAborted, lifetime.ApplicationStopping);
            // The subscription holds at most 64 queued notifications, and the returned token is
            // what the finally block needs to unsubscribe.
            var (token, notifications) = runtime.Notifications.Subscribe(capacity: 64, cancellationToken: linkedCts.Token);
            try
            {
                await SseBusPump.PumpAsync(notifications, async (frame, ct) =>
                {
                    await ctx.Response.WriteAsync(frame, ct);
                    // Flushing after each frame pushes it to the client at once instead of leaving
                    // it in the response buffer.
                    await ctx.Response.Body.FlushAsync(ct);
                }, SseBusPump.HeartbeatInterval, linkedCts.Token);
            }
            catch (OperationCanceledException) { /* client disconnected or server shutting down */ }
            finally { runtime.Notifications.Unsubscribe(token); }
        });

        group.MapPost("tools/{name}", async (string name, JsonObject body, PluginRuntimeSupervisor runtime, CancellationToken ct) =>
        {
            if (!runtime.IsConfigured)
                return RuntimeUnavailable("the plugin runtime is not configured");
            try
            {
                // arguments is forwarded as a raw node and may be null; folderPath and channelId
                // are optional strings and are null when absent.
                var result = await runtime.CallToolAsync(
                    name,
                    body?["arguments"],
                    body?["folderPath"]?.GetValue<string>(),
                    body?["channelId"]?.GetValue<string>(),
                    ct);
                // A null result is written as the JSON literal null rather than an empty body.
                return Results.Content(result?.ToJsonString() ?? "null", "application/json");
            }
            catch (Exception ex) when (RuntimeGone(ex))
            {
                return RuntimeUnavailable(ex.Message);
            }
            catch (JsonRpcException ex)
            {
                return Results.Json(new { error = ex.Message, code = ex.Code }, statusCode: StatusCodes.Status502BadGateway);
            }
        });

        // Plugin-registered command; the plugin's result is returned as is.
        group.MapPost("commands/{plugin}/{commandId}",
            async (string plugin, string commandId, JsonObject body, PluginRuntimeSupervisor runtime, CancellationToken ct) =>
                await RunOnRuntimeAsync(runtime, innerCt => runtime.ExecuteCommandAsync(plugin, commandId, body?["args"], innerCt), ct));

        // A setting-field button action, run by the plugin.
        group.MapPost("settings/actions/{plugin}/{settingKey}",
            async (string plugin, string settingKey, PluginRuntimeSupervisor runtime, CancellationToken ct) =>
                await RunOnRuntimeAsync(runtime, innerCt => runtime.ExecuteSettingActionAsync(plugin, settingKey, innerCt), ct));

        // A plugin's stored settings and the keys of its secrets.
        group.MapGet("settings", (string plugin, PluginRuntimeSupervisor runtime) =>
            Results.Ok(new
            {
                settings = runtime.Settings.GetAllForPlugin(plugin ?? ""),
                secrets = runtime.Settings.SecretKeysForPlugin(plugin ?? ""),
            }));
        // Writes one setting; setting keys come from the route, and a value of JSON null still
        // counts as present.
        group.MapPut("settings/{key}", async (string key, JsonObject body, PluginRuntimeSupervisor runtime, CancellationToken ct) =>
        {
            if (string.IsNullOrWhiteSpace(key)) return Results.BadRequest(new { error = "key is required" });
            if (body == null || !body.ContainsKey("value")) return Results.BadRequest(new { error = "value is required" });
            // secret defaults to false when the field is absent or null.
            var secret = body["secret"]?.GetValue<bool>() ?? false;
            // ArgumentException from the supervisor is treated as bad input and becomes a 400 with
            // its message.
            try { await runtime.SetSettingAsync(key, body["value"], secret, ct); }
            catch (ArgumentException ex) { return Results.BadRequest(new { error = ex.Message }); }
            return Results.NoContent();
        });
        group.MapDelete("settings", async (string plugin, PluginRuntimeSupervisor runtime, CancellationToken ct) =>
        {
            // Uninstall teardown: drop every setting a removed plugin owns.
            if (string.IsNullOrWhiteSpace(plugin)) return Results.BadRequest(new { error = "plugin is required" });
            // An empty or whitespace plugin name is rejected above, so this never runs for a blank
            // owner.
            await runtime.DeleteSettingsForPluginAsync(plugin, ct);
            return Results.NoContent();
        });

        // view-data: the runtime's view data wrapped as { data }.
        group.MapGet("view-data", async (PluginRuntimeSupervisor runtime, CancellationToken ct) =>
            await RunOnRuntimeAsync(runtime, async innerCt =>
                new JsonObject { ["data"] = await runtime.GetViewDataAsync(innerCt) }, ct));

        // Fire a runtime hook so registered hooks react.
        group.MapPost("events", (JsonObject body, IPluginHookNotifier hooks) =>
        {
            // The event name is required; the payload is optional.
            var evtName = body?["event"]?.GetValue<string>();
            if (string.IsNullOrWhiteSpace(evtName))
                return Results.BadRequest(new { error = "event is required" });
            // A missing payload, or one that is not a JSON object, becomes an empty object.
            var payload = body?["payload"] as JsonObject ?? new JsonObject();
            // The payload is deep-cloned so hooks get their own node, detached from the request
            // body. CancellationToken.None keeps the hooks running after the request ends. The
            // task is discarded, so the 202 is sent without waiting for the hooks.
            _ = hooks.RaiseAsync(evtName, (JsonObject)payload.DeepClone(), null, CancellationToken.None);
            return Results.Accepted();
        });

        return app;
    }

    /// <summary>True for failures that mean the runtime is gone (crashed/exited)
    /// rather than a protocol-level error from the plugin itself.</summary>
    internal static bool RuntimeGone(Exception ex) =>
        ex is InvalidOperationException or IOException;

    /// <summary>503 with a stable, machine-detectable code: the runtime is not
    /// contactable right now.</summary>
    internal static IResult RuntimeUnavailable(string error) =>
        Results.Json(new { error, code = RuntimeUnavailableCode }, statusCode: StatusCodes.Status503ServiceUnavailable);

    /// <summary>
    /// Shared wrapper for the command, setting-action and view-data routes. It applies the
    /// IsConfigured check, runs the call with the request token, writes the JSON result as text,
    /// and maps runtime loss to a 503 and JsonRpcException to a 502.
    /// </summary>
    private static async Task<IResult> RunOnRuntimeAsync(
        PluginRuntimeSupervisor runtime,
        Func<CancellationToken, Task<JsonNode?>> call,
        CancellationToken ct)
    {
        if (!runtime.IsConfigured)
            return RuntimeUnavailable("the plugin runtime is not configured");
        try
        {
            var result = await call(ct);
            return Results.Content(result?.ToJsonString() ?? "null", "application/json");
        }
        catch (Exception ex) when (RuntimeGone(ex))
        {
            return RuntimeUnavailable(ex.Message);
        }
        catch (JsonRpcException ex)
        {
            return Results.Json(new { error = ex.Message, code = ex.Code }, statusCode: StatusCodes.Status502BadGateway);
        }
    }
}
