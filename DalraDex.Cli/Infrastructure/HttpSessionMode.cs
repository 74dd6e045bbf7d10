/*
 * Runs one host session over HTTP. It connects the MCP servers, builds the agent loop, and routes
 * fallback and approval events to the host. Then it reads the inbox. User messages are queued on a
 * channel that a single worker drains in order, one turn at a time. Cancel, approval answers and
 * context updates act immediately from the inbox loop, and shutdown cancels everything. Every post
 * to the host goes through one semaphore, so events from the worker, the fallback sink and the
 * approval bridge never interleave.
 */
using System.Text.Json;
using System.Threading.Channels;
using DalraDex.Agent.Config;
using DalraDex.Agent.Mcp;
using DalraDex.Agent.Server;
using DalraDex.Agent.Tools;
using IronHive.Agent.Loop;
using IronHive.Agent.Tracking;
using MelnoTro.Host.Protocol;
using MelnoTro.Host.Server;
using MelnoTro.Host.Session;
using MelnoTro.Host.Tools;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.DependencyInjection;

namespace DalraDex.Cli.Infrastructure;

/// <summary>
/// <c>dalradex --http --session-id &lt;id&gt;</c>: one chat session or agent run for the host. Posts ready, reads the
/// session's inbox (<c>user_message</c>, <c>cancel</c>, <c>hitl_response</c>, <c>context_update</c>,
/// <c>shutdown</c>), runs each user message as a turn of the agent loop and posts its events, then
/// <c>turn_end</c>; each turn is saved to the session transcript.
/// </summary>
internal static class HttpSessionMode
{
    public const string Flag = "--http";
    public const string SessionIdFlag = "--session-id";

    /// <summary>
    /// Snake-case names are used for the wire, so a property such as WorkingPath travels as
    /// "working_path".
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    public static async Task<int> RunAsync(IServiceProvider sp, string hostUrl, string sessionId, string? provider, string? model, CancellationToken ct)
    {
        // The client has no timeout of its own. Requests end only by their token or the host, so a
        // long inbox read is not cut off.
        using var http = new HttpClient(HostAuth.Handler(hostUrl)) { BaseAddress = new Uri(hostUrl.TrimEnd('/') + "/"), Timeout = Timeout.InfiniteTimeSpan };
        var host = new HostSessionClient(http, sessionId, Json);
        var posting = new SemaphoreSlim(1, 1);
        async Task PostAsync(ServerEvent e, CancellationToken token)
        {
            await posting.WaitAsync(token);
            try { await host.PostEventAsync(e, token); }
            finally { posting.Release(); }
        }

        // The filer-host server is always tried. The plugin server is tried only when
        // FILER_PLUGIN_MCP_URL is set. A failure just leaves its tools out.
        await ConnectAsync(sp.GetRequiredService<IFilerHostConnection>(), "filer-host");
        if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("FILER_PLUGIN_MCP_URL")))
            await ConnectAsync(sp.GetRequiredService<IPluginMcpConnection>(), "plugin");

        IAgentLoop loop;
        try
        {
            // When the loop can't be built, one line starting with the init-fatal marker goes to
            // stderr and the exit code is 1. Cancellation is not caught here.
            loop = await sp.GetRequiredService<IAgentLoopFactory>().CreateAsync(new AgentLoopFactoryOptions { Provider = provider, Model = model }, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            await Console.Error.WriteLineAsync($"{DalraDex.Wire.AgentStderr.InitFatalMarker} {DalraDex.Wire.AgentStderr.InitFatalLoopCreationFailed} {StderrExceptionFormat.OneLine(ex)}");
            return 1;
        }
        // Each turn reads handOff.Current afresh rather than keeping this loop.
        var handOff = new ConversationHandOff(loop);

        // Fallback events are posted fire-and-forget with no token, so a failed post is not
        // observed here.
        sp.GetRequiredService<FallbackEventDispatcher>().SetSink(fe => _ = PostAsync(FallbackEventConverter.ToServerEvent(fe), CancellationToken.None));
        sp.GetRequiredService<HitlBridge>().SetSink(PostAsync);

        var reporter = sp.GetRequiredService<TurnOutcomeReporter>();
        var routes = sp.GetRequiredService<TurnRouteState>();
        var sessions = sp.GetRequiredService<ISessionManager>();
        var session = await sessions.CreateOrOpenAsync(sessionId, ct);
        var usage = sp.GetService<IUsageTracker>();
        var toolEvents = sp.GetRequiredService<IToolInvocationStream>().Reader;
        var workingPath = sp.GetRequiredService<WorkingPathContext>();
        // The retry limit comes from FILER_WRITE_RETRY_MAX and is 2 when that is unset or not an
        // integer.
        var runner = new UnproductiveWriteRetryRunner(
            int.TryParse(Environment.GetEnvironmentVariable("FILER_WRITE_RETRY_MAX"), out var retries) ? retries : 2,
            Console.Error.WriteLine, reporter.ReportUnfulfilledAsync);

        // The runner may call the stream delegate more than once per message. The forceText flag
        // turns tools off, and forceTool requires one. Otherwise the message's scope picks the
        // tool mode.
        var process = MessageScope.Wrap(sp, (msg, context, token) =>
        {
            var scoped = msg.Scope?.ToolNames is not null;
            return runner.RunAsync(handOff.Current, msg.Content, (text, final, forceText, forceTool, counters) =>
                TurnStream.RunAsync(
                    handOff.Current.RunStreamingAsync(text, forceText ? ChatToolMode.None : forceTool ? ChatToolMode.RequireAny : ToolModeOf(msg.Scope), token),
                    toolEvents, new ThinkingTagParser(), counters, "dalradex", msg.Model ?? model, token,
                    reporter.ReportAnswerFailedAsync, reporter.ReportUnfulfilledAsync),
                scoped, token);
        });

        var context = new ContextUpdateRequest(workingPath.WorkingPath ?? "", []);
        // The channel is unbounded, so the inbox loop never waits on a running turn. Queued
        // messages run later in arrival order.
        var turns = Channel.CreateUnbounded<UserMessageRequest>();
        CancellationTokenSource? turnCts = null;
        using var shutdown = CancellationTokenSource.CreateLinkedTokenSource(ct);

        var worker = Task.Run(async () =>
        {
            await foreach (var msg in turns.Reader.ReadAllAsync(shutdown.Token))
            {
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(shutdown.Token);
                // The turn's source is published so a cancel read on the inbox loop can reach it.
                Volatile.Write(ref turnCts, cts);
                // A cancelled turn's late tool events (its aborted call's tool_end) are not this turn's.
                while (toolEvents.TryRead(out _)) { }
                // Events are posted with the shutdown token, not the turn token, so a cancel does
                // not abort a post midway.
                var before = usage?.Totals.TotalTokens ?? 0;
                // The host's per-turn instructions (a working agent's AGENTS.md and matched rules) lead the turn.
                var content = TurnContent(msg.Scope?.Instructions is { Length: > 0 } instructions ? instructions + "\n\n" + msg.Content : msg.Content, context);
                string? stop = null;
                try
                {
                    await foreach (var e in process(msg with { Content = content }, context, cts.Token).WithCancellation(cts.Token))
                        await PostAsync(e, shutdown.Token);
                }
                catch (OperationCanceledException) when (!shutdown.IsCancellationRequested)
                {
                    stop = "cancelled";
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    await Console.Error.WriteLineAsync($"[dalradex:WARN] the turn failed: {StderrExceptionFormat.OneLine(ex)}");
                }
                // The source is cleared before turn_end, so a late cancel finds no turn rather
                // than a finished one.
                Volatile.Write(ref turnCts, null);
                // The token count is the tracker's growth over the turn, for example 1200 before
                // and 1750 after gives 550. It is null when no tracker is registered.
                await PostAsync(new TurnEndEvent(usage is null ? null : usage.Totals.TotalTokens - before) { StopReason = stop }, shutdown.Token);
                if (routes.Rerouted is { } rerouted)
                    await reporter.ReportReroutedAsync(rerouted.PinnedProvider, rerouted.AnsweredModel, shutdown.Token);
                try
                {
                    // A transcript write failure is only logged, and the session keeps serving
                    // turns.
                    await AgentSessionRecord.AppendAsync(sessions, session, AgentSessionRecord.TurnMessages(handOff.Current.History, content), shutdown.Token);
                }
                catch (IOException ex)
                {
                    await Console.Error.WriteLineAsync($"[dalradex:WARN] the turn could not be saved to the transcript: {ex.Message}");
                }
            }
        }, shutdown.Token);

        // Ready is posted only after the worker is running, so the first message can be taken at
        // once.
        await host.ReadyAsync(ct);
        await Console.Error.WriteLineAsync($"[dalradex:init] session {sessionId} ready");
        await foreach (var request in host.ReadInboxAsync(ct))
        {
            switch (request)
            {
                case UserMessageRequest msg:
                    await turns.Writer.WriteAsync(msg, ct);
                    break;
                case CancelRequest:
                    // Only the running turn is cancelled, and queued messages still run. When no
                    // turn is running, this does nothing.
                    Volatile.Read(ref turnCts)?.Cancel();
                    break;
                case HitlResponseRequest answer:
                    sp.GetRequiredService<HitlBridge>().Answer(answer);
                    break;
                case ContextUpdateRequest update:
                    // The worker's closure reads this variable, so the update shapes the header of
                    // every later turn, not the running one.
                    context = update;
                    workingPath.SetWorkingPath(string.IsNullOrWhiteSpace(update.WorkingPath) ? null : update.WorkingPath);
                    break;
                case ShutdownRequest:
                    // The channel is completed and the shutdown source cancelled, which stops the
                    // running turn and the worker's read. The method returns 0 without awaiting
                    // the worker.
                    turns.Writer.TryComplete();
                    shutdown.Cancel();
                    await Console.Error.WriteLineAsync("[dalradex:init] shutdown requested");
                    return 0;
            }
        }

        // The host ended the inbox: finish the turns already asked for, then exit.
        turns.Writer.TryComplete();
        // Unlike shutdown, an ended inbox lets every queued turn finish.
        await worker;
        return 0;
    }

    /// <summary>The turn's message: the runtime-context header lines ([Now], [WorkingPath], [Selected]), a blank line, then the user's text.</summary>
    internal static string TurnContent(string userText, ContextUpdateRequest context)
    {
        // For a working path "C:\docs", selected items "a.txt" and "b.txt", and the text "hi", the
        // body is "[WorkingPath: C:\docs]\n[Selected: a.txt, b.txt]\n\nhi". TurnClock.Apply then
        // adds the time.
        var header = new List<string>();
        if (!string.IsNullOrWhiteSpace(context.WorkingPath))
            header.Add($"[WorkingPath: {context.WorkingPath}]");
        if (context.SelectedItems is { Length: > 0 } selected)
            header.Add($"[Selected: {string.Join(", ", selected)}]");
        var body = header.Count > 0 ? string.Join("\n", header) + "\n\n" + userText : userText;
        return TurnClock.Apply(body, DateTimeOffset.UtcNow, TimeZoneInfo.Local);
    }

    /// <summary>
    /// Matching ignores case. A missing or unknown value gives null, which leaves the loop's own
    /// default in place.
    /// </summary>
    private static ChatToolMode? ToolModeOf(TurnOptions? scope) => scope?.ToolMode?.ToLowerInvariant() switch
    {
        "none" => ChatToolMode.None,
        "required" or "any" => ChatToolMode.RequireAny,
        "auto" => ChatToolMode.Auto,
        _ => null,
    };

    /// <summary>
    /// Any failure other than cancellation becomes a stderr warning, so a server that can't be
    /// reached never stops the session.
    /// </summary>
    private static async Task ConnectAsync(IAsyncDisposable connection, string name)
    {
        try
        {
            await (connection switch
            {
                IFilerHostConnection h => h.ConnectAsync(),
                IPluginMcpConnection p => p.ConnectAsync(),
                _ => Task.CompletedTask,
            });
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            await Console.Error.WriteLineAsync($"[dalradex:WARN] the {name} MCP server is not reachable; its tools are not offered: {StderrExceptionFormat.OneLine(ex)}");
        }
    }
}
