/*
 * Runs the working agent end to end on a real ASP.NET Core host. InitializeAsync picks a free
 * loopback port, registers the Rag, Search and MCP services, and protects every route with
 * loopback bearer tokens except the two /v1 model routes; dalradex children reach the app through
 * AgentProcess:HostUrl. AgentAsync prepares a folder with AGENTS.md, compiled rules and optional
 * settings, then registers it as an active agent. Tests fire file, manual, schedule, inbound or
 * delegated triggers and poll the store with SettledRunAsync until the run ends. ModelAsync plays
 * the model, answering with fixed text or a WriteFile tool call.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using DalraDex.Mcp.Endpoints;
using DalraDex.Mcp.Extensions;
using DalraDex.Mcp.Hosting;
using DalraDex.Mcp.WorkingAgent;
using DalraDex.Mcp.WorkingAgent.CompiledRules;
using DalraDex.Mcp.WorkingAgent.Delegation;
using DalraDex.Mcp.WorkingAgent.Pipeline;
using DalraDex.Rag.Extensions;
using DalraDex.Search.Extensions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using TauriKit.Sidecar.Loopback;

namespace FilerHost.Tests;

/// <summary>
/// The working agent as AddFilerMcp registers it, on a host that serves the agent routes a dalradex child
/// talks to and an OpenAI-compatible /v1 with a scripted model (it answers "Filed: ..." to every request).
/// </summary>
public sealed class WorkingAgentTests : IAsyncLifetime
{
    /// <summary>
    /// Set in InitializeAsync and disposed in DisposeAsync. Services reads the app's own provider,
    /// so tests work against the services of the running host.
    /// </summary>
    private WebApplication _app = null!;
    private IServiceProvider Services => _app.Services;

    public async Task InitializeAsync()
    {
        // Binding port 0 lets the system pick a free port, and listening stops so the host can
        // bind it. The same port goes into both the listen URL and the host URL given to child
        // processes.
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        var builder = WebApplication.CreateBuilder();
        builder.Configuration.AddInMemoryCollection([
            new("AgentProcess:HostUrl", $"http://127.0.0.1:{port}"),
            new("AgentProcess:ExecutablePath", Programs.Dalradex),
        ]);
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        builder.Logging.ClearProviders();
        // The single HostCredentials instance is both the registered service and the token
        // validator, so the endpoints accept tokens that this instance knows.
        var credentials = new HostCredentials();
        builder.Services.AddSingleton(credentials);
        builder.Services.AddFilerRag(builder.Configuration);
        builder.Services.AddFilerSearch(builder.Configuration);
        builder.Services.AddFilerMcp(builder.Configuration);
        builder.Services.AddAuthentication(LoopbackAuthentication.Scheme).AddLoopbackBearer(o => o.ValidateToken = credentials.Validate);
        // Any endpoint without its own policy requires a user authenticated under the loopback
        // scheme. The /v1 routes opt out with AllowAnonymous.
        builder.Services.AddAuthorizationBuilder()
            .SetFallbackPolicy(new AuthorizationPolicyBuilder(LoopbackAuthentication.Scheme).RequireAuthenticatedUser().Build());
        _app = builder.Build();
        // Authentication runs before authorization so that the fallback policy sees the bearer
        // identity.
        _app.UseAuthentication();
        _app.UseAuthorization();
        _app.MapAgentEndpoints();
        _app.MapPost("/v1/chat/completions", ModelAsync).AllowAnonymous();
        // Lists one model, "local", with a context length of 32768.
        _app.MapGet("/v1/models", () => Results.Json(new { data = new[] { new { id = "local", context_length = 32768 } } })).AllowAnonymous();
        await _app.StartAsync();
    }

    public async Task DisposeAsync() => await _app.DisposeAsync();

    /// <summary>
    /// A rule that fires when a *.txt file is created, with no capability references and an empty
    /// output template.
    /// </summary>
    internal const string FileTextRule = """{"id": "file-text", "trigger": {"type": "File", "event": "created", "pattern": "*.txt"}, "action": "file the text", "capability_refs": [], "output_template": ""}""";

    /// <summary>A compiled-rules.json holding the given rules.</summary>
    internal static string CompiledRules(string rules = FileTextRule) =>
        $$"""{"schema_version": 1, "source_hash": "test", "compiled_at": "2025-01-01T00:00:00Z", "rules": [{{rules}}]}""";

    /// <summary>A registered agent on a fresh folder with AGENTS.md and compiled rules (by default one file rule over *.txt).</summary>
    private async Task<WorkingAgentEntry> AgentAsync(string? settingsJson = null, string rules = FileTextRule)
    {
        // Each agent gets its own folder. InitializeAsync must leave a .filer directory, since
        // compiled-rules.json and settings.json are written straight into it.
        var folder = Programs.NewFolder();
        await DotFilerManager.InitializeAsync(folder);
        await DotFilerManager.WriteAgentsMdAsync(folder, "# Inbox\nWhen a text file arrives, file it.\n");
        await File.WriteAllTextAsync(Path.Combine(folder, ".filer", "compiled-rules.json"), CompiledRules(rules));
        if (settingsJson is not null)
            await File.WriteAllTextAsync(Path.Combine(folder, ".filer", "settings.json"), settingsJson);
        var agent = new WorkingAgentEntry { FolderPath = folder, Status = WorkingAgentStatus.Active };
        var store = Services.GetRequiredService<WorkingAgentStore>();
        // The store is readied before the agent is added to it.
        await store.EnsureCreatedAsync();
        await store.AddAgentAsync(agent);
        return agent;
    }

    private async Task<AgentExecutionEntry> SettledRunAsync(string agentId, string triggerType, int seconds = 90)
    {
        var store = Services.GetRequiredService<WorkingAgentStore>();
        // When the deadline passes, the token cancels Task.Delay, which throws and fails the test
        // instead of polling forever.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(seconds));
        while (true)
        {
            // Takes the first execution of this trigger type that the store returns.
            var run = (await store.GetExecutionsByAgentAsync(agentId)).FirstOrDefault(e => e.TriggerType == triggerType);
            // A run counts as settled only when it is no longer Running and has a completion time.
            // A run that meets only one of the two is polled again.
            if (run is { Status: not AgentExecutionStatus.Running, CompletedAt: not null })
                return run;
            await Task.Delay(200, cts.Token);
        }
    }

    [Fact]
    public async Task A_file_landing_in_the_watched_folder_runs_a_dalradex_child_records_the_ledger_and_streams_events()
    {
        var agent = await AgentAsync();
        var triggers = Services.GetRequiredService<AgentTriggerService>();
        // The subscription is made before watching starts, so the run's first events are not
        // missed. The reader task collects event types under a lock that the assertions share.
        var (token, stream) = triggers.SubscribeExecutionEvents(agent.Id);
        var events = new List<string>();
        var reading = Task.Run(async () => { await foreach (var e in stream) lock (events) events.Add(e.Type); });
        await Services.GetRequiredService<FolderWatcherService>().StartWatchingAsync(agent.Id, agent.FolderPath);

        // Creating a *.txt file matches FileTextRule, and the run is recorded under trigger type
        // file_change.
        await File.WriteAllTextAsync(Path.Combine(agent.FolderPath, "note.txt"), "buy milk");

        var run = await SettledRunAsync(agent.Id, "file_change");
        Assert.Equal(AgentExecutionStatus.Completed, run.Status);
        Assert.Contains("Filed:", run.ActionsTaken);
        Assert.Contains("note.txt", run.TriggerFiles);
        // The folder's own ledger records the rule id, the path relative to the folder and the
        // guard's decision for the file.
        await using (var ledger = new SqlitePipelineLedger(agent.FolderPath))
        {
            var rows = await ledger.QueryAsync(new LedgerQuery { AgentId = agent.Id });
            Assert.Contains(rows, r => r.RuleId == "file-text" && r.Path == "note.txt" && r.GuardDecision == "Allow");
        }
        triggers.Unsubscribe(token);
        lock (events)
        {
            Assert.Contains("started", events);
            Assert.Contains("completed", events);
        }
    }

    [Fact]
    public async Task Manual_and_schedule_triggers_start_runs()
    {
        var agent = await AgentAsync();
        var triggers = Services.GetRequiredService<AgentTriggerService>();
        // A manual trigger carries only the agent id and a time.
        await triggers.HandleTriggerAsync(new TriggerEnvelope.Manual(agent.Id, DateTimeOffset.UtcNow));
        Assert.Equal(AgentExecutionStatus.Completed, (await SettledRunAsync(agent.Id, "manual")).Status);

        var schedule = new AgentScheduleEntry { AgentId = agent.Id, Name = "every two seconds", CronExpression = "*/2 * * * * *", Enabled = true };
        await Services.GetRequiredService<WorkingAgentStore>().AddScheduleAsync(schedule);
        // The scheduler is one of AddFilerMcp's hosted services, started with the host.
        Services.GetRequiredService<IScheduleRegistrar>().Register(schedule);
        var run = await SettledRunAsync(agent.Id, "schedule");
        // The run carries the name of the schedule entry that fired it.
        Assert.Equal("every two seconds", run.ScheduleName);
        Assert.Equal(AgentExecutionStatus.Completed, run.Status);
    }

    [Fact]
    public async Task A_settings_file_that_cannot_be_read_refuses_the_run_and_says_where()
    {
        var agent = await AgentAsync(settingsJson: "{ not json");
        await Services.GetRequiredService<AgentTriggerService>()
            .HandleTriggerAsync(new TriggerEnvelope.Manual(agent.Id, DateTimeOffset.UtcNow));

        // The wait is short because the refusal comes before any session starts. SessionId stays
        // null, and the message names the settings file's full path.
        var run = await SettledRunAsync(agent.Id, "manual", seconds: 10);
        Assert.Equal(AgentExecutionStatus.Failed, run.Status);
        Assert.Null(run.SessionId);
        Assert.Contains(Path.Combine(agent.FolderPath, ".filer", "settings.json"), run.FailureMessage);
        Assert.Contains("not valid JSON", run.FailureMessage);
    }

    [Fact]
    public async Task An_inbound_message_runs_once_and_its_repeat_is_skipped()
    {
        // An Inbound rule with channel hint mail; the message below is tagged mail with message id
        // msg-1.
        var agent = await AgentAsync(rules: """{"id": "mail-in", "trigger": {"type": "Inbound", "channel_hint": "mail"}, "action": "file the mail", "capability_refs": [], "output_template": ""}""");
        var triggers = Services.GetRequiredService<AgentTriggerService>();
        var message = new TriggerEnvelope.Inbound(agent.Id, DateTimeOffset.UtcNow, "chan-1", "mail", "msg-1", "Please file the invoice", "ann@example.com", "Invoice");
        await triggers.HandleTriggerAsync(message);

        var run = await SettledRunAsync(agent.Id, "inbound");
        Assert.Equal(AgentExecutionStatus.Completed, run.Status);
        Assert.Contains("Filed:", run.ActionsTaken);
        // The same message, with the same id, is handled a second time. The store must still hold
        // one execution, and the ledger one inbound row for msg-1 from the mail source.
        await triggers.HandleTriggerAsync(message);
        Assert.Single(await Services.GetRequiredService<WorkingAgentStore>().GetExecutionsByAgentAsync(agent.Id));
        await using var ledger = new SqlitePipelineLedger(agent.FolderPath);
        Assert.Single(await ledger.QueryAsync(new LedgerQuery { AgentId = agent.Id, TriggerType = "inbound" }), r => r.MessageId == "msg-1" && r.SourcePlugin == "mail");
    }

    [Fact]
    public async Task A_confirm_tier_write_waits_for_the_person_runs_when_approved_and_times_out_unanswered()
    {
        // Trust "cautious" puts create/modify under confirm; the message has the scripted model write done.txt, the rule's output.
        const string rule = """{"id": "make-done", "trigger": {"type": "Inbound"}, "action": "write done.txt", "capability_refs": [], "output_template": "done.txt"}""";
        const string cautious = """{"trust": {"level": "cautious"}}""";
        var answered = await AgentAsync(cautious, rule);
        var silent = await AgentAsync(cautious, rule);
        var triggers = Services.GetRequiredService<AgentTriggerService>();
        // The global subscription sees approval requests from both agents. Only the answered
        // agent's requests get a reply, retried every 50 ms until RespondHitl accepts it.
        var (token, stream) = triggers.SubscribeGlobal();
        var asked = new List<AgentExecutionEvent>();
        var reading = Task.Run(async () =>
        {
            await foreach (var e in stream)
            {
                if (e.Type != "hitl_request") continue;
                lock (asked) asked.Add(e);
                // The request is published just before the host starts waiting for it: answer once it is waited for.
                while (e.AgentId == answered.Id && !triggers.RespondHitl(e.AgentId, e.RequestId!, true, "go ahead"))
                    await Task.Delay(50);
            }
        });

        // Both runs start together, each with a message naming its own done.txt, so the scripted
        // model asks to write there. The silent agent's run is left waiting on its request.
        var runs = Task.WhenAll(new[] { answered, silent }.Select(a => triggers.HandleTriggerAsync(
            new TriggerEnvelope.Inbound(a.Id, DateTimeOffset.UtcNow, "chan-1", "mail", "m-" + a.Id, $"WRITE:{a.FolderPath}/done.txt"))));
        var run = await SettledRunAsync(answered.Id, "inbound");
        Assert.Equal(AgentExecutionStatus.Completed, run.Status);
        // The approved write went through with the model's content "done".
        Assert.Equal("done", await File.ReadAllTextAsync(Path.Combine(answered.FolderPath, "done.txt")));

        // Nobody answers the other: after HitlTimeout (a fixed 2 minutes, no setting shortens it) the write is denied and the run says so.
        var unanswered = await SettledRunAsync(silent.Id, "inbound", seconds: (int)AgentTriggerService.HitlTimeout.TotalSeconds + 90);
        // The runs task is awaited only after both runs have settled, because the silent one ends
        // only once its request times out.
        await runs;
        triggers.Unsubscribe(token);
        // An unanswered approval denies the write: the run ends Unfulfilled and done.txt is never
        // created.
        Assert.Equal(AgentExecutionStatus.Unfulfilled, unanswered.Status);
        Assert.Contains("no one answered within 2 minutes", unanswered.FailureMessage);
        Assert.False(File.Exists(Path.Combine(silent.FolderPath, "done.txt")));
        // Both agents raised an approval request for a create action.
        lock (asked)
            Assert.All(new[] { answered, silent }, a => Assert.Contains(asked, e => e.AgentId == a.Id && e.Action == "create"));
    }

    [Fact]
    public async Task A_hand_off_runs_the_target_folders_agent_and_a_chain_past_the_depth_limit_is_refused()
    {
        // The target's rule answers Chat triggers. The source's rule carries target_folder,
        // JSON-serialized so a path with backslashes or quotes stays valid inside the rule text.
        var target = await AgentAsync(rules: """{"id": "take-it", "trigger": {"type": "Chat"}, "action": "take what comes", "capability_refs": [], "output_template": ""}""");
        var source = await AgentAsync(rules: $$"""{"id": "to-target", "trigger": {"type": "Chat"}, "action": "delegate", "capability_refs": [], "output_template": "", "target_folder": {{JsonSerializer.Serialize(target.FolderPath)}}}""");
        var triggers = Services.GetRequiredService<AgentTriggerService>();
        // Triggering the source hands the work to the target. The target records the run as
        // manual, while the source gets no execution of its own.
        await triggers.HandleTriggerAsync(new TriggerEnvelope.Manual(source.Id, DateTimeOffset.UtcNow));

        var child = await SettledRunAsync(target.Id, "manual");
        Assert.Equal(AgentExecutionStatus.Completed, child.Status);
        Assert.Empty(await Services.GetRequiredService<WorkingAgentStore>().GetExecutionsByAgentAsync(source.Id));
        // The source's ledger records the delegation as completed, with the child's execution id.
        // The target's ledger records the parent agent and a depth of 1 for the single hop.
        await using (var ledger = new SqlitePipelineLedger(source.FolderPath))
            Assert.Contains(await ledger.QueryAsync(new LedgerQuery { TriggerType = "delegation" }),
                r => r.Metadata["delegation_stage"] == "completed" && r.Metadata["child_execution_id"] == child.Id);
        await using (var ledger = new SqlitePipelineLedger(target.FolderPath))
            Assert.Contains(await ledger.QueryAsync(new LedgerQuery { TriggerType = "delegation" }),
                r => r.Metadata["parent_agent_id"] == source.Id && r.Depth == 1);

        // A cascade that arrives already at the chain's depth limit runs nothing.
        var deep = PipelineEventOrigin.Cascade("e1", "wa-other-1", DelegationChain.MaxDepth, source.Id, DateTimeOffset.UtcNow);
        // A file event whose origin is a cascade already at DelegationChain.MaxDepth.
        await triggers.HandleTriggerAsync(new TriggerEnvelope.FileEvent(target.Id, DateTimeOffset.UtcNow,
            [new FileChangeInfo(Path.Combine(target.FolderPath, "deep.txt"), "Created", deep)]));
        // Read straight after the awaited call, without polling. The refusal is a Cancelled
        // execution with no session, and its message states the depth limit.
        var refused = (await Services.GetRequiredService<WorkingAgentStore>().GetExecutionsByAgentAsync(target.Id)).Single(e => e.TriggerType == "file_change");
        Assert.Equal(AgentExecutionStatus.Cancelled, refused.Status);
        Assert.Null(refused.SessionId);
        Assert.Contains($"passed between folders {DelegationChain.MaxDepth} times", refused.FailureMessage);
    }

    /// <summary>The scripted model: every request is answered with "Filed: " and the first words of its last message,
    /// except that when a message says "WRITE:&lt;path&gt;" its first answer is a WriteFile call on that path.</summary>
    [Fact]
    public void A_file_rule_captures_a_name_whose_case_differs_from_its_pattern()
    {
        // The pattern's extension is upper case and the file's is lower case, yet the match holds.
        // The capture for * keeps the name as written in the path, "Invoice".
        Assert.True(TriggerRuleMatcher.PatternMatchesPath("inbox/*.PDF", "inbox/Invoice.pdf"));
        Assert.Equal(["Invoice"], TriggerRuleMatcher.ExtractCaptures("inbox/*.PDF", "inbox/Invoice.pdf"));
    }

    [Fact]
    public void An_authorization_header_of_any_scheme_keeps_its_credential_out_of_the_ledger()
    {
        // An ApiKey value is masked just like a Bearer one while the URL survives. In the Bearer
        // case the scheme stays and the value becomes ***. A header with no space after the colon
        // is masked too.
        var what = ToolCallWhat.MaskSecrets("curl -H \"Authorization: ApiKey abc123\" https://example.com/v1");
        Assert.DoesNotContain("abc123", what);
        Assert.Contains("https://example.com/v1", what);
        Assert.Contains("Bearer ***", ToolCallWhat.MaskSecrets("curl -H \"Authorization: Bearer abc123\""));
        Assert.DoesNotContain("abc123", ToolCallWhat.MaskSecrets("curl -H Authorization:abc123 https://example.com/v1"));
    }

    private static async Task ModelAsync(HttpContext ctx)
    {
        // The request body is read whole and parsed as JSON, and it must contain messages.
        var body = JsonNode.Parse(await new StreamReader(ctx.Request.Body).ReadToEndAsync())!;
        var messages = body["messages"]!.AsArray();
        // Content may be a plain string or an array of parts whose text fields are joined;
        // anything else counts as empty.
        static string Text(JsonNode? m) => m?["content"] is JsonArray parts ? string.Concat(parts.Select(p => (string?)p!["text"])) : (string?)m?["content"] ?? "";
        // Searches the text of all messages together for WRITE:<path>, where the path runs to the
        // next whitespace.
        var write = Regex.Match(string.Concat(messages.Select(Text)), @"WRITE:(\S+)");
        // A tool call comes back only while no tool-role message exists, so once the write's
        // result is returned the next answer is plain text and the exchange ends. The arguments go
        // out as a JSON string. Otherwise the answer is "Filed: " plus the first eight words of
        // the last message: "Please file the invoice" gives "Filed: Please file the invoice".
        var message = write.Success && !messages.Any(m => (string?)m!["role"] == "tool")
            ? new JsonObject
            {
                ["role"] = "assistant", ["content"] = null,
                ["tool_calls"] = new JsonArray(new JsonObject
                {
                    ["index"] = 0, ["id"] = "call_1", ["type"] = "function",
                    ["function"] = new JsonObject { ["name"] = "WriteFile", ["arguments"] = new JsonObject { ["path"] = write.Groups[1].Value, ["content"] = "done" }.ToJsonString() },
                }),
            }
            : new JsonObject { ["role"] = "assistant", ["content"] = "Filed: " + string.Join(' ', Text(messages.Last()).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Take(8)) };
        // The finish reason is stop for a text answer and tool_calls when the message calls
        // WriteFile.
        var finish = message["tool_calls"] is null ? "stop" : "tool_calls";
        // Unless stream is true, the whole message goes back as one chat.completion object.
        if (body["stream"]?.GetValue<bool>() != true)
        {
            await ctx.Response.WriteAsJsonAsync(new JsonObject
            {
                ["id"] = "c1", ["object"] = "chat.completion", ["created"] = 0, ["model"] = "local",
                ["choices"] = new JsonArray(new JsonObject { ["index"] = 0, ["message"] = message, ["finish_reason"] = finish }),
            });
            return;
        }
        // Streaming sends the full message as one delta, then an empty delta carrying the finish
        // reason, then the [DONE] marker, each as a server-sent data line.
        ctx.Response.ContentType = "text/event-stream";
        foreach (var chunk in new[] { new JsonObject { ["index"] = 0, ["delta"] = message }, new JsonObject { ["index"] = 0, ["delta"] = new JsonObject(), ["finish_reason"] = finish } })
            await ctx.Response.WriteAsync($"data: {new JsonObject { ["id"] = "c1", ["object"] = "chat.completion.chunk", ["created"] = 0, ["model"] = "local", ["choices"] = new JsonArray(chunk) }.ToJsonString()}\n\n");
        await ctx.Response.WriteAsync("data: [DONE]\n\n");
    }
}
