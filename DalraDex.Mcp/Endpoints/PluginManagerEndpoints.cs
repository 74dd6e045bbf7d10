/*
 * Maps HTTP routes under one group onto named manager methods of the plugin runtime and turns each
 * reply or failure into an HTTP result. Read-only routes call Forward, which asks the supervisor
 * directly. Mutating routes call RunJob, which goes through the jobs service and can run an
 * after-hook on the result. Both helpers first check that the runtime is configured, then map
 * failures the same way: a gone runtime becomes an unavailable result, rejected parameters become
 * 400, and other JSON-RPC errors become 502. Request bodies are filtered through Pick, so only the
 * named keys reach the runtime.
 */
using System.Text.Json.Nodes;
using DalraDex.Mcp.Hosting;
using DalraDex.Mcp.Plugins.Runtime;
using DalraDex.Rag.Processes;

namespace DalraDex.Mcp.Endpoints;

/// <summary>
/// The plugin-manager surface: each route is a small adapter that forwards a <i>manager/*</i> request
/// to the persistent <see cref="PluginRuntimeSupervisor.ManagerRequestAsync"/> or, for mutations, runs it
/// through <see cref="PluginManagerJobs.RunAsync"/>.
/// </summary>
public static class PluginManagerEndpoints {
    /// <summary>
    /// Values of the "code" field in error bodies: the first is used when the runtime rejects the
    /// parameters, the second by RunJob for every other JSON-RPC failure.
    /// </summary>
    internal const string RequestInvalidCode = "request_invalid";
    internal const string PluginManagerFailedCode = "plugin_manager_failed";

    /// <summary>
    /// The standard JSON-RPC "Invalid params" error code, which both helpers turn into a 400
    /// response instead of a 502.
    /// </summary>
    private const int JsonRpcInvalidParams = -32602;

    /// <param name="app">The web application; the manager routes are registered under <c>/api/plugins/manager</c>.</param>
    public static void MapPluginManagerEndpoints(this WebApplication app) {
        // The local-user requirement is set on the group, so it covers every route mapped below.
        var group = app.MapGroup("/api/plugins/manager").RequireLocalUser();

        // Read-only queries
        group.MapGet("/installed", (PluginRuntimeSupervisor runtime, CancellationToken ct)
            => Forward(runtime, "manager/installed", null, ct));
        // source and name are not route values here, so minimal APIs bind them from the query
        // string, and a missing one is rejected by the framework before the handler runs.
        group.MapGet("/permissions", (string source, string name, PluginRuntimeSupervisor runtime, CancellationToken ct)
            => Forward(runtime, "manager/permissions", new JsonObject { ["source"] = source, ["name"] = name }, ct));
        group.MapGet("/readme", (string source, string name, PluginRuntimeSupervisor runtime, CancellationToken ct)
            => Forward(runtime, "manager/readme", new JsonObject { ["source"] = source, ["name"] = name }, ct));
        group.MapGet("/settings-schemas", (PluginRuntimeSupervisor runtime, CancellationToken ct)
            => Forward(runtime, "manager/settingsSchemas", null, ct));
        // Pick drops every body field except the listed ones, so an extra client field never
        // reaches the runtime.
        group.MapPost("/commands/for-context", (JsonObject body, PluginRuntimeSupervisor runtime, CancellationToken ct)
            => Forward(runtime, "manager/commandsForContext", Pick(body, "context", "fileExtensions"), ct));
        group.MapPost("/actions/for-context", (JsonObject body, PluginRuntimeSupervisor runtime, CancellationToken ct)
            => Forward(runtime, "manager/actionsForContext", Pick(body, "files", "dirs"), ct));
        group.MapPost("/actions/render-prompt", (JsonObject body, PluginRuntimeSupervisor runtime, CancellationToken ct)
            => Forward(runtime, "manager/renderPrompt", Pick(body, "plugin", "actionId", "paths", "params"), ct));
        group.MapGet("/views", (PluginRuntimeSupervisor runtime, CancellationToken ct)
            => Forward(runtime, "manager/views", null, ct));
        group.MapGet("/views/{plugin}/{viewId}", (string plugin, string viewId, PluginRuntimeSupervisor runtime, CancellationToken ct)
            => Forward(runtime, "manager/viewDefinition", new JsonObject { ["plugin"] = plugin, ["viewId"] = viewId }, ct));
        group.MapGet("/sources", (PluginRuntimeSupervisor runtime, CancellationToken ct)
            => Forward(runtime, "manager/sources", null, ct));
        group.MapGet("/available", (PluginRuntimeSupervisor runtime, CancellationToken ct)
            => Forward(runtime, "manager/available", null, ct));
        group.MapGet("/registry", (PluginRuntimeSupervisor runtime, CancellationToken ct)
            => Forward(runtime, "manager/registrySources", null, ct));
        group.MapPost("/actions/invoke-tool", (JsonObject body, PluginRuntimeSupervisor runtime, CancellationToken ct)
            => Forward(runtime, "manager/invokeToolAction", Pick(body, "plugin", "actionId", "paths", "params"), ct));

        // Mutations
        group.MapPost("/sources", (JsonObject body, PluginManagerJobs jobs, PluginRuntimeSupervisor runtime, CancellationToken ct)
            => RunJob(runtime, jobs, "manager/sources/add", Pick(body, "url"), ct));
        // The source name comes from the route segment, not from a body.
        group.MapDelete("/sources/{name}", (string name, PluginManagerJobs jobs, PluginRuntimeSupervisor runtime, CancellationToken ct)
            => RunJob(runtime, jobs, "manager/sources/remove", new JsonObject { ["name"] = name }, ct));
        group.MapPost("/plugins", (JsonObject body, PluginManagerJobs jobs, PluginRuntimeSupervisor runtime, CancellationToken ct)
            => RunJob(runtime, jobs, "manager/install", Pick(body, "source", "name"), ct));
        group.MapPost("/plugins/from-url", (JsonObject body, PluginManagerJobs jobs, PluginRuntimeSupervisor runtime, CancellationToken ct)
            => RunJob(runtime, jobs, "manager/installFromUrl", Pick(body, "url"), ct));
        group.MapDelete("/plugins/{source}/{name}", (string source, string name, PluginManagerJobs jobs, PluginRuntimeSupervisor runtime, CancellationToken ct)
            => RunJob(runtime, jobs, "manager/uninstall", new JsonObject { ["source"] = source, ["name"] = name }, ct,
                after: async (result, ct2) => {
                    // The hook runs only after the job returned without throwing, and settings are
                    // removed only when the result carries "changed": true; for example,
                    // {"changed": false} keeps them. Settings are looked up by plugin name alone,
                    // without the source.
                    if (Changed(result))
                        await runtime.DeleteSettingsForPluginAsync(name, ct2);
                }));
        group.MapPut("/plugins/{source}/{name}/enabled", (string source, string name, JsonObject body, PluginManagerJobs jobs, PluginRuntimeSupervisor runtime, CancellationToken ct) => {
            // Only "enabled" is taken from the body; source and name are then set from the route,
            // so the request always names the plugin in the URL.
            var b = Pick(body, "enabled");
            b["source"] = source;
            b["name"] = name;
            return RunJob(runtime, jobs, "manager/setEnabled", b, ct);
        });
        // This route sends no parameters, so the runtime gets null.
        group.MapPost("/updates/check", (PluginManagerJobs jobs, PluginRuntimeSupervisor runtime, CancellationToken ct)
            => RunJob(runtime, jobs, "manager/updates/check", null, ct));
        group.MapPost("/updates/apply", (JsonObject body, PluginManagerJobs jobs, PluginRuntimeSupervisor runtime, CancellationToken ct)
            => RunJob(runtime, jobs, "manager/updates/apply", Pick(body, "source"), ct));
    }

    /// <summary>Copies <paramref name="keys"/> (the present ones) out of the route's JSON body into a forward object.</summary>
    private static JsonObject Pick(JsonObject body, params string[] keys) {
        // A listed key absent from the body is left out rather than set to null, while a key
        // present with a JSON null is copied as null.
        var result = new JsonObject();
        foreach (var key in keys)
            if (body is not null && body.TryGetPropertyValue(key, out var value))
                result[key] = value?.DeepClone();
        return result;
    }

    private static async Task<IResult> Forward(PluginRuntimeSupervisor runtime, string method, JsonObject? parameters, CancellationToken ct) {
        // Checked before any call so an unconfigured runtime yields an unavailable result instead
        // of an exception.
        if (!runtime.IsConfigured)
            return PluginRuntimeEndpoints.RuntimeUnavailable("the plugin runtime is not configured");
        try {
            var result = await runtime.ManagerRequestAsync(method, parameters, ct);
            // A null reply is still written as the JSON literal null with a JSON content type, so
            // clients always receive parseable JSON.
            return Results.Content(result?.ToJsonString() ?? "null", "application/json");
        }
        catch (Exception ex) when (PluginRuntimeEndpoints.RuntimeGone(ex)) {
            return PluginRuntimeEndpoints.RuntimeUnavailable(ex.Message);
        }
        catch (JsonRpcException ex) when (ex.Code == JsonRpcInvalidParams) {
            return Results.Json(new { error = ex.Message, code = RequestInvalidCode }, statusCode: StatusCodes.Status400BadRequest);
        }
        catch (JsonRpcException ex) {
            // Here the runtime's numeric error code is passed through as "code", while RunJob
            // replaces it with a fixed string.
            return Results.Json(new { error = ex.Message, code = ex.Code }, statusCode: StatusCodes.Status502BadGateway);
        }
    }

    /// <summary>True when a mutation's result object reports a real change (e.g. an uninstall removed something).</summary>
    private static bool Changed(JsonNode? result)
        => result?["changed"] is JsonValue changed && changed.TryGetValue<bool>(out var b) && b;

    private static async Task<IResult> RunJob(
        PluginRuntimeSupervisor runtime, PluginManagerJobs jobs, string method, JsonObject? parameters,
        CancellationToken ct, Func<JsonNode?, CancellationToken, Task>? after = null) {
        if (!runtime.IsConfigured)
            return PluginRuntimeEndpoints.RuntimeUnavailable("the plugin runtime is not configured");
        try {
            // The jobs service runs the mutation; the after-hook gets its result and the same
            // token and finishes before the response is built.
            var result = await jobs.RunAsync(method, parameters, ct);
            // An exception from the hook that matches none of the filters below escapes this
            // method.
            if (after is not null)
                await after(result, ct);
            return Results.Content(result?.ToJsonString() ?? "null", "application/json");
        }
        catch (Exception ex) when (PluginRuntimeEndpoints.RuntimeGone(ex)) {
            return PluginRuntimeEndpoints.RuntimeUnavailable(ex.Message);
        }
        catch (JsonRpcException ex) when (ex.Code == JsonRpcInvalidParams) {
            return Results.Json(new { error = ex.Message, code = RequestInvalidCode }, statusCode: StatusCodes.Status400BadRequest);
        }
        catch (JsonRpcException ex) {
            // Any other JSON-RPC failure of a mutation is reported as 502 with the fixed
            // plugin_manager_failed code and the runtime's message.
            return Results.Json(new { error = ex.Message, code = PluginManagerFailedCode }, statusCode: StatusCodes.Status502BadGateway);
        }
    }
}
