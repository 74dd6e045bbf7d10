using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using DalraDex.Mcp.Endpoints;
using DalraDex.Mcp.Extensions;
using DalraDex.Mcp.Hosting;
using DalraDex.Mcp.WorkingAgent;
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
    private WebApplication _app = null!;
    private IServiceProvider Services => _app.Services;

    public async Task InitializeAsync()
    {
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
        var credentials = new HostCredentials();
        builder.Services.AddSingleton(credentials);
        builder.Services.AddFilerRag(builder.Configuration);
        builder.Services.AddFilerSearch(builder.Configuration);
        builder.Services.AddFilerMcp(builder.Configuration);
        builder.Services.AddAuthentication(LoopbackAuthentication.Scheme).AddLoopbackBearer(o => o.ValidateToken = credentials.Validate);
        builder.Services.AddAuthorizationBuilder()
            .SetFallbackPolicy(new AuthorizationPolicyBuilder(LoopbackAuthentication.Scheme).RequireAuthenticatedUser().Build());
        _app = builder.Build();
        _app.UseAuthentication();
        _app.UseAuthorization();
        _app.MapAgentEndpoints();
        _app.MapPost("/v1/chat/completions", ModelAsync).AllowAnonymous();
        _app.MapGet("/v1/models", () => Results.Json(new { data = new[] { new { id = "local", context_length = 32768 } } })).AllowAnonymous();
        await _app.StartAsync();
    }

    public async Task DisposeAsync() => await _app.DisposeAsync();

    /// <summary>A registered agent on a fresh folder with AGENTS.md and one compiled file rule over *.txt.</summary>
    private async Task<WorkingAgentEntry> AgentAsync(string? settingsJson = null)
    {
        var folder = Programs.NewFolder();
        await DotFilerManager.InitializeAsync(folder);
        await DotFilerManager.WriteAgentsMdAsync(folder, "# Inbox\nWhen a text file arrives, file it.\n");
        await File.WriteAllTextAsync(Path.Combine(folder, ".filer", "compiled-rules.json"), """
            {"schema_version": 1, "source_hash": "test", "compiled_at": "2025-01-01T00:00:00Z",
             "rules": [{"id": "file-text", "trigger": {"type": "File", "event": "created", "pattern": "*.txt"},
                        "action": "file the text", "capability_refs": [], "output_template": ""}]}
            """);
        if (settingsJson is not null)
            await File.WriteAllTextAsync(Path.Combine(folder, ".filer", "settings.json"), settingsJson);
        var agent = new WorkingAgentEntry { FolderPath = folder, Status = WorkingAgentStatus.Active };
        var store = Services.GetRequiredService<WorkingAgentStore>();
        await store.EnsureCreatedAsync();
        await store.AddAgentAsync(agent);
        return agent;
    }

    private async Task<AgentExecutionEntry> SettledRunAsync(string agentId, string triggerType, int seconds = 90)
    {
        var store = Services.GetRequiredService<WorkingAgentStore>();
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(seconds));
        while (true)
        {
            var run = (await store.GetExecutionsByAgentAsync(agentId)).FirstOrDefault(e => e.TriggerType == triggerType);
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
        var (token, stream) = triggers.SubscribeExecutionEvents(agent.Id);
        var events = new List<string>();
        var reading = Task.Run(async () => { await foreach (var e in stream) lock (events) events.Add(e.Type); });
        await Services.GetRequiredService<FolderWatcherService>().StartWatchingAsync(agent.Id, agent.FolderPath);

        await File.WriteAllTextAsync(Path.Combine(agent.FolderPath, "note.txt"), "buy milk");

        var run = await SettledRunAsync(agent.Id, "file_change");
        Assert.Equal(AgentExecutionStatus.Completed, run.Status);
        Assert.Contains("Filed:", run.ActionsTaken);
        Assert.Contains("note.txt", run.TriggerFiles);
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
        await triggers.HandleTriggerAsync(new TriggerEnvelope.Manual(agent.Id, DateTimeOffset.UtcNow));
        Assert.Equal(AgentExecutionStatus.Completed, (await SettledRunAsync(agent.Id, "manual")).Status);

        var schedule = new AgentScheduleEntry { AgentId = agent.Id, Name = "every two seconds", CronExpression = "*/2 * * * * *", Enabled = true };
        await Services.GetRequiredService<WorkingAgentStore>().AddScheduleAsync(schedule);
        // The scheduler is one of AddFilerMcp's hosted services, started with the host.
        Services.GetRequiredService<IScheduleRegistrar>().Register(schedule);
        var run = await SettledRunAsync(agent.Id, "schedule");
        Assert.Equal("every two seconds", run.ScheduleName);
        Assert.Equal(AgentExecutionStatus.Completed, run.Status);
    }

    [Fact]
    public async Task A_settings_file_that_cannot_be_read_refuses_the_run_and_says_where()
    {
        var agent = await AgentAsync(settingsJson: "{ not json");
        await Services.GetRequiredService<AgentTriggerService>()
            .HandleTriggerAsync(new TriggerEnvelope.Manual(agent.Id, DateTimeOffset.UtcNow));

        var run = await SettledRunAsync(agent.Id, "manual", seconds: 10);
        Assert.Equal(AgentExecutionStatus.Failed, run.Status);
        Assert.Null(run.SessionId);
        Assert.Contains(Path.Combine(agent.FolderPath, ".filer", "settings.json"), run.FailureMessage);
        Assert.Contains("not valid JSON", run.FailureMessage);
    }

    /// <summary>The scripted model: every request is answered with "Filed: " and the first words of its last message.</summary>
    private static async Task ModelAsync(HttpContext ctx)
    {
        var body = JsonNode.Parse(await new StreamReader(ctx.Request.Body).ReadToEndAsync())!;
        var last = body["messages"]!.AsArray().Last()!;
        var text = last["content"] is JsonArray parts ? string.Concat(parts.Select(p => (string?)p!["text"])) : (string?)last["content"] ?? "";
        var message = new JsonObject { ["role"] = "assistant", ["content"] = "Filed: " + string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Take(8)) };
        if (body["stream"]?.GetValue<bool>() != true)
        {
            await ctx.Response.WriteAsJsonAsync(new JsonObject
            {
                ["id"] = "c1", ["object"] = "chat.completion", ["created"] = 0, ["model"] = "local",
                ["choices"] = new JsonArray(new JsonObject { ["index"] = 0, ["message"] = message, ["finish_reason"] = "stop" }),
            });
            return;
        }
        ctx.Response.ContentType = "text/event-stream";
        foreach (var chunk in new[] { new JsonObject { ["index"] = 0, ["delta"] = message }, new JsonObject { ["index"] = 0, ["delta"] = new JsonObject(), ["finish_reason"] = "stop" } })
            await ctx.Response.WriteAsync($"data: {new JsonObject { ["id"] = "c1", ["object"] = "chat.completion.chunk", ["created"] = 0, ["model"] = "local", ["choices"] = new JsonArray(chunk) }.ToJsonString()}\n\n");
        await ctx.Response.WriteAsync("data: [DONE]\n\n");
    }
}
