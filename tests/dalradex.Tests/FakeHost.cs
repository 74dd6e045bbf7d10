using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using MelnoTro.Host.Protocol;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace DalraDex.Tests;

/// <summary>
/// A small stand-in for filer-host on 127.0.0.1: its OpenAI-compatible <c>/v1</c> gateway with a scripted model
/// (a message naming a tool and a path makes it call that tool; a tool result makes it answer "Done: ..."; anything
/// else is echoed), and the <c>/api/agent/{id}</c> routes an agent session talks to.
/// </summary>
public sealed class FakeHost : IAsyncDisposable
{
    public const string Token = "test-token";
    public static readonly JsonSerializerOptions Wire = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    private readonly WebApplication _app;
    public Channel<ServerRequest> Inbox { get; } = Channel.CreateUnbounded<ServerRequest>();
    public BlockingCollection<ServerEvent> Events { get; } = new();
    public ConcurrentQueue<string> Outcomes { get; } = new();
    public TaskCompletionSource Ready { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    public string Url { get; }

    private FakeHost(WebApplication app)
    {
        _app = app;
        Url = app.Urls.First();
    }

    /// <param name="models">The models <c>/v1/models</c> lists with their context windows; none lists <c>local</c> at 32768.</param>
    public static async Task<FakeHost> StartAsync(params (string Id, int ContextLength)[] models)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Logging.ClearProviders();
        var app = builder.Build();
        FakeHost? host = null;
        app.Use(async (ctx, next) =>
        {
            if (ctx.Request.Headers.Authorization != $"Bearer {Token}") { ctx.Response.StatusCode = 401; return; }
            await next();
        });
        app.MapGet("/v1/models", () => Results.Json(new { data = (models.Length > 0 ? models : [("local", 32768)]).Select(m => new { id = m.Id, context_length = m.ContextLength }) }));
        app.MapPost("/v1/chat/completions", async (HttpContext ctx) => await ModelAsync(ctx));
        app.MapPost("/api/agent/{sid}/ready", () => { host!.Ready.TrySetResult(); return Results.NoContent(); });
        app.MapPost("/api/agent/{sid}/events", async (HttpContext ctx) =>
        {
            host!.Events.Add((await JsonSerializer.DeserializeAsync<ServerEvent>(ctx.Request.Body, Wire))!);
            return Results.NoContent();
        });
        app.MapPost("/api/agent/{sid}/outcome", async (HttpContext ctx) =>
        {
            host!.Outcomes.Enqueue(await new StreamReader(ctx.Request.Body).ReadToEndAsync());
            return Results.NoContent();
        });
        app.MapGet("/api/agent/{sid}/inbox", async (HttpContext ctx) =>
        {
            ctx.Response.ContentType = "text/event-stream";
            await foreach (var request in host!.Inbox.Reader.ReadAllAsync(ctx.RequestAborted))
            {
                var name = JsonSerializer.SerializeToNode(request, Wire)!["type"]!.GetValue<string>();
                await ctx.Response.WriteAsync($"event: {name}\ndata: {JsonSerializer.Serialize(request, Wire)}\n\n", ctx.RequestAborted);
                await ctx.Response.Body.FlushAsync(ctx.RequestAborted);
            }
        });
        await app.StartAsync();
        host = new FakeHost(app);
        return host;
    }

    /// <summary>The next event the agent posted, within the time allowed.</summary>
    public ServerEvent Next(int seconds = 60) =>
        Events.TryTake(out var e, TimeSpan.FromSeconds(seconds)) ? e : throw new TimeoutException("No event from the agent.");

    private static async Task ModelAsync(HttpContext ctx)
    {
        var body = JsonNode.Parse(await new StreamReader(ctx.Request.Body).ReadToEndAsync())!;
        var last = body["messages"]!.AsArray().Last()!;
        var text = last["content"] is JsonArray parts ? string.Concat(parts.Select(p => (string?)p!["text"])) : (string?)last["content"] ?? "";
        var tools = body["tools"]?.AsArray().Select(t => (string)t!["function"]!["name"]!).ToList() ?? [];
        JsonObject message;
        var call = text.Split('\n').Last().Split(' ');
        if ((string?)last["role"] == "tool")
            message = new JsonObject { ["role"] = "assistant", ["content"] = "Done: " + text };
        else if (call.Length == 3 && call[0] == "call" && tools.Contains(call[1]))
            message = new JsonObject
            {
                ["role"] = "assistant",
                ["tool_calls"] = new JsonArray(new JsonObject
                {
                    ["id"] = "call_1", ["type"] = "function",
                    ["function"] = new JsonObject { ["name"] = call[1], ["arguments"] = new JsonObject { ["path"] = call[2] }.ToJsonString() },
                }),
            };
        else
            message = new JsonObject { ["role"] = "assistant", ["content"] = "Echo: " + text.Split('\n').Last() };
        var finish = message.ContainsKey("tool_calls") ? "tool_calls" : "stop";

        if (body["stream"]?.GetValue<bool>() != true)
        {
            await ctx.Response.WriteAsJsonAsync(new JsonObject
            {
                ["id"] = "c1", ["object"] = "chat.completion", ["created"] = 0, ["model"] = "local",
                ["choices"] = new JsonArray(new JsonObject { ["index"] = 0, ["message"] = message, ["finish_reason"] = finish }),
            });
            return;
        }
        ctx.Response.ContentType = "text/event-stream";
        if (message["tool_calls"] is JsonArray calls)
            calls[0]!.AsObject()["index"] = 0;
        var delta = message.DeepClone().AsObject();
        foreach (var chunk in new[] { new JsonObject { ["index"] = 0, ["delta"] = delta }, new JsonObject { ["index"] = 0, ["delta"] = new JsonObject(), ["finish_reason"] = finish } })
            await ctx.Response.WriteAsync($"data: {new JsonObject { ["id"] = "c1", ["object"] = "chat.completion.chunk", ["created"] = 0, ["model"] = "local", ["choices"] = new JsonArray(chunk) }.ToJsonString()}\n\n");
        await ctx.Response.WriteAsync("data: [DONE]\n\n");
    }

    public async ValueTask DisposeAsync()
    {
        Inbox.Writer.TryComplete();
        await _app.DisposeAsync();
    }
}

/// <summary>Runs the dalradex program the way the host does: its own process, with a FILER_* environment.</summary>
public static class Dalradex
{
    public static Process Start(string args, IDictionary<string, string?> env)
    {
        var psi = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "dalradex.dll")}\" {args}")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
        };
        foreach (var (k, v) in env)
            psi.Environment[k] = v;
        return Process.Start(psi)!;
    }

    public static async Task<(int Exit, string Stdout, string Stderr)> RunAsync(string args, string stdin, IDictionary<string, string?> env)
    {
        using var process = Start(args, env);
        await process.StandardInput.WriteAsync(stdin);
        process.StandardInput.Close();
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(90));
        await process.WaitForExitAsync(timeout.Token);
        return (process.ExitCode, await stdout, await stderr);
    }

    /// <summary>A fresh FILER_HOME with the host's address and token, as the host hands them down.</summary>
    public static Dictionary<string, string?> Environment(string home, string? hostUrl) => new()
    {
        ["FILER_HOME"] = home,
        ["FILER_HOST_URL"] = hostUrl,
        ["FILER_HOST_TOKEN"] = hostUrl is null ? null : FakeHost.Token,
        ["FILER_SESSION_ID"] = null,
        ["FILER_CHAT_PROVIDER"] = null,
        ["FILER_CHAT_MODEL"] = null,
    };
}
