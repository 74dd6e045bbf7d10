using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using DalraDex.Mcp.Hosting;
using DalraDex.Mcp.Plugins.Runtime;
using DalraDex.Mcp.Sessions;
using DalraDex.Mcp.WorkingAgent;
using DalraDex.Mcp.WorkingAgent.Delegation;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Logging;

namespace DalraDex.Mcp.Endpoints;

/// <summary>
/// A working agent's plugin surface — an MCP endpoint that serves its
/// plugins' tools and relays calls to the plugin runtime, which hosts the
/// plugins out of process. Not a selling point: the agent toolset an
/// external agent connects to is this DalraDex.Plugin.* toolset, and the
/// runtime choice (Rust or .NET) is invisible behind it.
///
/// `POST /plugins/mcp` is stateless MCP at the wire error-handling level:
/// every request works on its own, and there is no session state to lose to
/// the runtime restarting.
///
/// `DELETE /plugins/mcp` is a no-op acknowledged with 204: the MCP
/// Streamable-HTTP estate (`LoopbackGateway`) may DELETE a session endpoint
/// when releasing one, and there is no session there to release.
/// </summary>
public static partial class PluginMcpEndpoints
{
    internal const string Route = "/plugins/mcp";

    public static IEndpointRouteBuilder MapPluginMcpEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapPost(Route, HandleAsync);
        // This is acknowledged so that a client releasing a session gets 204 rather than 405.
        app.MapDelete(Route, () => Results.NoContent());
        return app;
    }

    private static async Task<IResult> HandleAsync(
        HttpContext ctx,
        PluginRuntimeSupervisor runtime,
        ILoggerFactory loggerFactory,
        AgentProcessManager? sessions = null)
    {
        var logger = loggerFactory.CreateLogger("DalraDex.Mcp.PluginMcpEndpoints");

        var request = await JsonNode.ParseAsync(ctx.Request.Body);
        // A missing method becomes "" and falls through to Method not found.
        var method = request?["method"]?.GetValue<string>() ?? "";
        // The id is cloned because a JsonNode can have only one parent, and it is attached to the
        // reply object.
        var id = request?["id"]?.DeepClone();
        var @params = request?["params"];
        var channelId = CallerScope.AgentSessionId(ctx);
        LogRequest(logger, method, channelId ?? "(none)");

        // A notification carries no id and asks for no answer.
        if (id is null)
            return Results.Accepted();

        // Restricted context: the allow-list from the session process.
        var allowList = channelId is not null
                        && sessions?.Get(channelId)?.PluginAllowList is { } plugins
            ? plugins
            : null;

        switch (method)
        {
            case "initialize":
                // The client's protocolVersion is echoed back when sent; otherwise the fixed
                // version is used. The assembly version is reported as three parts, or "0.0.0"
                // when there is none.
                return JsonRpcResult(id, new JsonObject
                {
                    ["protocolVersion"] = @params?["protocolVersion"]?.DeepClone()
                        ?? JsonValue.Create("2025-03-26")!,
                    ["capabilities"] = new JsonObject { ["tools"] = new JsonObject() },
                    ["serverInfo"] = new JsonObject
                    {
                        ["name"] = "dalradex-plugins",
                        ["version"] = typeof(PluginMcpEndpoints).Assembly.GetName().Version?.ToString(3) ?? "0.0.0",
                    },
                });

            case "ping":
                return JsonRpcResult(id, new JsonObject());

            case "tools/list":
            {
                // A restricted context sees its own plugins' tools only.
                IReadOnlyList<PluginRuntimeTool> tools;
                try
                {
                    // The toolset is fetched fresh on every request, so tools added or removed by
                    // a runtime restart show up immediately. Only runtime-gone exceptions are
                    // caught; any other exception propagates.
                    tools = await runtime.ListToolsAsync(ctx.RequestAborted);
                }
                catch (Exception ex) when (PluginRuntimeEndpoints.RuntimeGone(ex))
                {
                    // Nothing meaningful to list for this agent — an empty
                    // list is the honest answer, not a protocol error.
                    LogRuntimeUnavailable(logger, ex, method);
                    tools = [];
                }

                return JsonRpcResult(id, new JsonObject
                {
                    ["tools"] = ToMcpToolList(tools, allowList),
                });
            }

            case "tools/call":
            {
                var name = @params?["name"]?.GetValue<string>() ?? "";
                var args = @params?["arguments"]?.DeepClone();
                LogToolCall(logger, name, channelId ?? "(none)");

                // The name must resolve against the offered toolset —
                // every plugin tool is named `DalraDex.Plugin.*` in it —
                // and the plugin has to be on the allow-list AT CALL TIME.
                IReadOnlyList<PluginRuntimeTool> tools;
                try
                {
                    // Listing again at call time means both the name and the allow-list check run
                    // against the current toolset. A gone runtime becomes isError content inside a
                    // result, not a JSON-RPC error.
                    tools = await runtime.ListToolsAsync(ctx.RequestAborted);
                }
                catch (Exception ex) when (PluginRuntimeEndpoints.RuntimeGone(ex))
                {
                    LogRuntimeUnavailable(logger, ex, method);
                    return JsonRpcResult(id, ErrorContent(ex.Message));
                }

                var (resolved, denied) = ResolveCall(tools, name, allowList);
                if (denied is not null)
                    return JsonRpcResult(id, denied);

                // ResolveCall returns a tool whenever it returns no denial, so this is non-null
                // here.
                var tool = resolved!;
                // The live process gets the run's inputs too — its folder and
                // channel — and a plugin's written files count as this session's.
                var session = channelId is null ? null : sessions?.Get(channelId);
                // Each call gets a fresh id. With no session, it carries an empty channel id and
                // DelegationChain.Empty.
                var call = new PluginToolCall(
                    Guid.NewGuid().ToString("N"), channelId ?? "", session?.ActiveChain ?? DelegationChain.Empty, session);

                JsonObject content;
                try
                {
                    // A null runtime response is still passed on; ToMcpContent turns it into
                    // "Plugin runtime returned nothing".
                    content = ToMcpContent((await runtime.CallToolAsync(
                        tool.Name, args, session?.FolderPath, session?.ChannelId, ctx.RequestAborted, call))!);
                }
                catch (Exception ex) when (PluginRuntimeEndpoints.RuntimeGone(ex))
                {
                    LogRuntimeUnavailable(logger, ex, method);
                    content = ErrorContent(ex.Message);
                }

                // WriteFile saves straight to the working directory; say so
                // in as many words, so the agent leaves the file alone
                // instead of rewriting it through a second call.
                content = WithSavedFiles(content, call.Written);

                // Workspaces: an observed send through the session's
                // connectors, only when there is a workspace to record it
                // against and the tool accepted it.
                if (session is not null && SendOf(tool, args ?? new JsonObject(), content) is { } send)
                    session.RecordOutboundSend(send);
                return JsonRpcResult(id, content);
            }

            default:
                // -32601 is the JSON-RPC "method not found" code.
                return JsonRpcError(id, -32601, $"Method not found: {method}");
        }
    }

    // ── internals ─────────────────────────────────────────────────

    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// The plugin runtime's tools as MCP tools. The runtime's names are
    /// already the slash-free `DalraDex.Plugin.*` identifiers an MCP client
    /// requires, and its descriptions and schemas pass through untouched,
    /// as does the tool's opaque annotations bag (title, readOnlyHint,
    /// idempotentHint, destructiveHint, openWorldHint, ...). A plugin tool
    /// that carries target arguments gets an extra `_meta` entry,
    /// `ironhive.invocation.target`, carrying them for hosts that speak the
    /// IronHive invocation-target protocol.
    /// </summary>
    internal static JsonArray ToMcpToolList(
        IReadOnlyList<PluginRuntimeTool> tools,
        IReadOnlyList<string>? allowList)
    {
        var list = new JsonArray();
        foreach (var t in tools)
        {
            // A null allow-list admits every plugin and an empty one admits none. Matching is
            // ordinal and case-sensitive.
            if (allowList is not null
                && !allowList.Contains(t.Plugin, StringComparer.Ordinal))
                continue;

            // The schema and annotations are cloned because the runtime's nodes may already have a
            // parent. A missing schema becomes an empty object schema, so every listed tool has
            // one.
            var o = new JsonObject
            {
                ["name"] = t.Id,
                ["description"] = t.Description ?? "",
                ["inputSchema"] = (JsonNode?)t.InputSchema?.DeepClone()
                    ?? new JsonObject { ["type"] = "object", ["properties"] = new JsonObject() },
            };
            if (t.Annotations is { Count: > 0 })
                o["annotations"] = t.Annotations.DeepClone();
            if (t.TargetArguments is { Count: > 0 })
                o["_meta"] = new JsonObject
                {
                    ["ironhive.invocation.target"] = new JsonArray(
                        t.TargetArguments.Select(a => (JsonNode?)a).ToArray()),
                };
            list.Add(o);
        }
        return list;
    }

    /// <summary>
    /// The tool a `tools/call` named, and the denial if it cannot proceed:
    /// names resolve against `DalraDex.Plugin.*` (the shell form stays
    /// reachable), and the tool's plugin has to be admitted by the agent's
    /// plugin allow-list at call time.
    /// </summary>
    internal static (PluginRuntimeTool? Tool, JsonObject? Denied) ResolveCall(
        IReadOnlyList<PluginRuntimeTool> tools,
        string name,
        IReadOnlyList<string>? allowList)
    {
        var tool = ResolveTool(tools, name);
        if (tool is null)
            return (null, ErrorContent($"Tool '{name}' not found"));
        if (allowList is not null
            && !allowList.Contains(tool.Plugin, StringComparer.Ordinal))
            return (null, ErrorContent(
                $"Plugin '{tool.Plugin}' is not permitted by the agent's plugin allow-list"));
        return (tool, null);
    }

    /// <summary>
    /// An exact Name match is tried before an Id match, so a tool's Name shadows another tool's Id.
    /// </summary>
    internal static PluginRuntimeTool? ResolveTool(
        IReadOnlyList<PluginRuntimeTool> tools, string name) =>
        tools.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.Ordinal))
        ?? tools.FirstOrDefault(t => string.Equals(t.Id, name, StringComparison.Ordinal));

    /// <summary>
    /// A runtime tool envelope as MCP content. The envelope is
    /// `{ type: "result", data }` on success, `{ type: "error", message }`
    /// for a tool-level failure, `{ type: "schema", schema }` for a query;
    /// data that is already an MCP content array passes through as content.
    /// A tool-level failure becomes `isError: true` — the agent sees the
    /// message, not a wire error.
    /// </summary>
    internal static JsonObject ToMcpContent(JsonNode response)
    {
        // A null, array or bare value all count as no answer.
        if (response is not JsonObject envelope)
            return ErrorContent("Plugin runtime returned nothing");

        switch (envelope["type"]?.GetValue<string>())
        {
            case "error":
                // The message is preferred over the code, so a failure is never shown empty.
                return ErrorContent(envelope["message"]?.GetValue<string>()
                    ?? envelope["code"]?.GetValue<string>()
                    ?? "unknown error");

            case "schema":
                return TextContent(envelope["schema"]?.ToJsonString(Json) ?? "{}");

            case "result":
            {
                var data = envelope["data"];

                // Already shaped as MCP content (`{content: [{type, ...}]}`).
                if (data is JsonObject o
                    && o["content"] is JsonArray content
                    && content.All(c => c is JsonObject co && co["type"] is not null))
                {
                    var contentResult = new JsonObject { ["content"] = content.DeepClone() };
                    if (IsTrue(o["isError"]))
                        contentResult["isError"] = true;
                    return contentResult;
                }

                // A string is used verbatim, not JSON-quoted. Null data reads as {"success":true},
                // and anything else is serialised.
                var text = data switch
                {
                    JsonValue v when v.TryGetValue<string>(out var s) => s,
                    null => "{\"success\":true}",
                    _ => data.ToJsonString(Json),
                };
                var contentResult2 = TextContent(text);
                // Only a literal boolean success:false marks the result as an error. Other shapes
                // are reported as success.
                if (data is JsonObject d && d["success"] is JsonValue sv
                    && sv.TryGetValue<bool>(out var ok) && !ok)
                    contentResult2["isError"] = true;
                return contentResult2;
            }

            default:
                // An unknown envelope type is relayed whole as text, not as an error.
                return TextContent(envelope.ToJsonString(Json));
        }
    }

    /// <summary>
    /// Content that NAMES the files this call saved — as a result
    /// annotation (a text block saying they are saved and done) and in
    /// `_meta` under `filer.savedFiles`. The annotation exists because a
    /// model badly wants to "improve" what it just wrote: rewrites appended
    /// to, or mangled, whole transcripts. Informational, so it never fails
    /// the call; error content, or an empty or absent file list, changes
    /// nothing.
    /// </summary>
    internal static JsonObject WithSavedFiles(
        JsonObject content, IEnumerable<string>? written)
    {
        if (written is null || IsTrue(content["isError"])
            || content["content"] is not JsonArray existing)
            return content;

        // Paths without a file name are dropped, and paths are deduplicated case-insensitively.
        // Names are deduplicated separately, so "a/x.md" and "b/x.md" give two paths in _meta but
        // one 'x.md' in the text.
        var paths = written.Where(p => !string.IsNullOrEmpty(Path.GetFileName(p))).Distinct(
            StringComparer.OrdinalIgnoreCase).ToList();
        var names = paths.Select(Path.GetFileName).Distinct(
            StringComparer.OrdinalIgnoreCase).ToList();
        if (names.Count == 0)
            return content;

        // An existing _meta object is kept, so keys already set by the plugin survive.
        if (content["_meta"] is not JsonObject meta)
            meta = new JsonObject();
        meta["filer.savedFiles"] = new JsonArray(paths.Select(p => (JsonNode?)p).ToArray());
        content["_meta"] = meta;

        var saved = string.Join(", ", names.Select(n => $"'{n}'"));
        // This appends to the caller's content array in place and returns the same object.
        existing.Add(new JsonObject
        {
            ["type"] = "text",
            ["text"] = $"Saved by this tool: {saved}. " +
                $"{(names.Count == 1 ? "It is" : "They are")} the finished result — " +
                $"leave {(names.Count == 1 ? "it" : "them")} as " +
                $"{(names.Count == 1 ? "it is" : "they are")}: " +
                "no rewriting, appending or deleting.",
        });
        return content;
    }

    internal static JsonObject TextContent(string text) => new()
    {
        ["content"] = new JsonArray(new JsonObject
        {
            ["type"] = "text",
            ["text"] = text,
        }),
    };

    internal static JsonObject ErrorContent(string message)
    {
        // The message is wrapped as {"error": ...} text, so the agent sees it as ordinary content.
        var content = TextContent(new JsonObject { ["error"] = message }.ToJsonString(Json));
        content["isError"] = true;
        return content;
    }

    /// <summary>
    /// The outbound-send observation of a relayed call, when the runtime's
    /// declaration (carried in the tool's annotations) claims one
    /// and the result admits one: an observed send through the connector
    /// multiplexer (records against the session's workspace,
    /// silent no-op without one); the plugin still performs the send itself.
    /// No annotations, or `openWorldHint` false, is the explicit "none".
    /// </summary>
    internal static OutboundSend? SendOf(PluginRuntimeTool tool, JsonNode arguments, JsonObject content) =>
        IsTrue(tool.Annotations?["openWorldHint"])
        && !IsTrue(content["isError"])
            ? OutboundSend.From(tool.Id, arguments)
            : null;

    /// <summary>
    /// Only a JSON boolean true counts; a string "true" or a missing node is false.
    /// </summary>
    static bool IsTrue(JsonNode? node) =>
        node is JsonValue v && v.TryGetValue<bool>(out var b) && b;

    static IResult JsonRpcResult(JsonNode id, JsonNode? result) => Results.Content(
        new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["result"] = result }
            .ToJsonString(Json),
        "application/json");

    static IResult JsonRpcError(JsonNode id, int code, string message) => Results.Content(
        new JsonObject
        {
            ["jsonrpc"] = "2.0",
            ["id"] = id,
            ["error"] = new JsonObject { ["code"] = code, ["message"] = message },
        }.ToJsonString(Json),
        "application/json");

    // ── logging ──────────────────────────────────────────────────
    // Method/tool/channel only. Tool arguments are NEVER logged — a
    // plugin's arguments can carry raw source, case bundles or a child's
    // privacy-sensitive capture, and none of that belongs in the product
    // logs.

    [LoggerMessage(LogLevel.Debug, Message = "[plugin-mcp] {Method} channel={ChannelId}")]
    static partial void LogRequest(ILogger logger, string method, string channelId);

    /// <summary>
    /// Only the tool name and channel are logged, at Information level for each call.
    /// </summary>
    [LoggerMessage(LogLevel.Information, Message = "[plugin-mcp] tools/call {Tool} channel={ChannelId}")]
    static partial void LogToolCall(ILogger logger, string tool, string channelId);

    [LoggerMessage(LogLevel.Warning, Message = "[plugin-mcp] {Method}: the plugin runtime did not answer")]
    static partial void LogRuntimeUnavailable(ILogger logger, Exception ex, string method);
}
