using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using DalraDex.Mcp.Channels;
using DalraDex.Mcp.Extensions;
using DalraDex.Mcp.Hosting;
using DalraDex.Mcp.Sessions;
using DalraDex.Rag.Extensions;
using DalraDex.Search.Extensions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using TauriKit.Sidecar.Loopback;

namespace FilerHost.Tests;

/// <summary>
/// The endpoint groups through a real loopback server, joined as the host joins them: the program's
/// registrations (<c>AddFilerRag</c>, <c>AddFilerSearch</c>, <c>AddFilerMcp</c>), the loopback bearer scheme in
/// front of every route and <c>MapFilerMcpEndpoints</c>. The local model is the stand-in generator, and agent
/// sessions start the real dalradex, which answers through the host's own <c>/v1</c> gateway.
/// </summary>
public sealed class EndpointTests : IAsyncLifetime
{
    private readonly HostCredentials _credentials = new();
    private WebApplication _app = null!;
    private HttpClient _user = null!;
    private string _url = null!;

    // The local model cache (LMSupply's) under the test run's temporary home.
    static EndpointTests() => Environment.SetEnvironmentVariable("LMSUPPLY_CACHE_DIR", Path.Combine(Programs.Home, "models"));

    public async Task InitializeAsync()
    {
        var data = Programs.NewFolder();
        using (var probe = new TcpListener(IPAddress.Loopback, 0))
        {
            probe.Start();
            _url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        }

        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(_url);
        builder.Logging.ClearProviders();
        builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["FilerRag:DataPath"] = Path.Combine(data, "rag"),
            ["FilerRag:Offline:Enabled"] = "true",
            ["FilerRag:Offline:Model"] = "gguf:qwen3-fast",
            ["FilerRag:Chat:Enabled"] = "true",
            ["FilerRag:Chat:Model"] = "gguf:qwen3-fast",
            ["AgentProcess:ExecutablePath"] = Programs.Dalradex,
            ["AgentProcess:HostUrl"] = _url,
            ["FilerVersions:BinaryPath"] = Programs.Oops,
            // The file-name index is not what these tests are about: bounded, without folder watchers.
            ["FileSearch:Indexing:EnableMonitoring"] = "false",
            ["FileSearch:Indexing:MaxFileCount"] = "1000",
        });
        var services = builder.Services;
        services.AddFilerRag(builder.Configuration);
        services.AddFilerSearch(builder.Configuration);
        services.AddFilerMcp(builder.Configuration);
        services.Configure<ChannelOptions>(o => o.ChannelsBasePath = Path.Combine(data, "channels"));
        services.AddSingleton(_credentials);
        services.AddSingleton<HostInstance>();
        services.AddAuthentication(LoopbackAuthentication.Scheme)
            .AddLoopbackBearer(o => o.ValidateToken = _credentials.Validate);
        services.AddAuthorizationBuilder()
            .SetFallbackPolicy(new AuthorizationPolicyBuilder(LoopbackAuthentication.Scheme).RequireAuthenticatedUser().Build());

        _app = builder.Build();
        _app.UseAuthentication();
        _app.UseAuthorization();
        _app.MapFilerMcpEndpoints();
        await _app.StartAsync();

        _user = new HttpClient { BaseAddress = new Uri(_url), Timeout = TimeSpan.FromMinutes(3) };
        _user.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _credentials.Issue(ClientKind.LocalUser, null));
    }

    public async Task DisposeAsync()
    {
        _user.Dispose();
        await _app.Services.GetRequiredService<AgentProcessManager>().DisposeAsync();
        await _app.DisposeAsync();
    }

    private async Task<JsonNode> Json(HttpResponseMessage response)
    {
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"{(int)response.StatusCode}: {body}");
        return JsonNode.Parse(body)!;
    }

    [Fact]
    public async Task Routes_refuse_a_missing_or_unknown_token_and_serve_the_window_token()
    {
        using var anonymous = new HttpClient { BaseAddress = new Uri(_url) };
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.GetAsync("/api/status")).StatusCode);
        anonymous.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", "forged");
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.PostAsJsonAsync("/api/sessions", new { })).StatusCode);

        var status = await Json(await _user.GetAsync("/api/status"));
        Assert.Equal(0, (int)status["totalEntries"]!);
        var config = await Json(await _user.GetAsync("/api/config/"));
        Assert.Equal("local", (string?)config["chat"]!["provider"]);
        Assert.False((bool)(await Json(await _user.GetAsync("/api/account")))["enabled"]!);

        // The plugin MCP endpoint answers on its own when no plugin runtime is configured: no tools, not an error.
        var tools = await Json(await _user.PostAsJsonAsync("/plugins/mcp", new { jsonrpc = "2.0", id = 1, method = "tools/list" }));
        Assert.Empty(tools["result"]!["tools"]!.AsArray());
    }

    [Fact]
    public async Task Explorer_creates_moves_lists_probes_and_previews_and_refuses_a_folder_moved_into_itself()
    {
        var root = Programs.NewFolder();
        var folder = Path.Combine(root, "Reports");
        Assert.Equal(HttpStatusCode.OK, (await _user.PostAsJsonAsync("/api/files/create-folder", new { path = folder })).StatusCode);
        var created = await _user.PostAsJsonAsync("/api/files/create-folder", new { path = folder });
        Assert.Equal("item_exists", (string?)(await created.Content.ReadFromJsonAsync<JsonNode>())!["code"]);
        File.WriteAllText(Path.Combine(root, "a.txt"), "a");

        var moved = await Json(await _user.PostAsJsonAsync("/api/files/move", new { path = Path.Combine(root, "a.txt"), destination = folder }));
        Assert.Equal(Path.Combine(folder, "a.txt"), (string?)moved["path"]);
        var listed = await Json(await _user.PostAsJsonAsync("/api/files/list", new { path = folder }));
        Assert.Contains("a.txt", listed.ToJsonString());

        var access = await Json(await _user.PostAsJsonAsync("/api/files/access", new { path = folder }));
        Assert.True((bool)access["canCreateFiles"]!);
        var text = await Json(await _user.PostAsJsonAsync("/api/files/text", new { path = Path.Combine(folder, "a.txt") }));
        Assert.Equal("a", (string?)text["text"]);
        File.WriteAllBytes(Path.Combine(folder, "b.bin"), [1, 0, 2]);
        var binary = await _user.PostAsJsonAsync("/api/files/text", new { path = Path.Combine(folder, "b.bin") });
        Assert.Equal(HttpStatusCode.UnprocessableEntity, binary.StatusCode);
        Assert.Contains("item_not_text", await binary.Content.ReadAsStringAsync());

        var into = await _user.PostAsJsonAsync("/api/files/copy", new { path = folder, destination = folder });
        Assert.Equal(HttpStatusCode.Conflict, into.StatusCode);
        Assert.Equal("item_into_itself", (string?)(await into.Content.ReadFromJsonAsync<JsonNode>())!["code"]);
    }

    [Fact]
    public async Task Local_model_downloads_then_serves_v1_models_and_chat_completions_from_the_stand_in()
    {
        var download = await _user.PostAsJsonAsync("/api/local/models/download", new { modelId = "gguf:qwen3-fast" });
        Assert.Contains("\"type\":\"Complete\"", await download.Content.ReadAsStringAsync());
        var described = await Json(await _user.GetAsync("/api/local/models/describe?ids=gguf:qwen3-fast"));
        Assert.True((bool)described[0]!["cached"]!);

        var completion = await Json(await _user.PostAsJsonAsync("/v1/chat/completions", new
        {
            model = "local",
            messages = new[] { new { role = "user", content = "Name the capital of France" } },
        }));
        Assert.Contains("capital of France", (string?)completion["choices"]![0]!["message"]!["content"]);
        Assert.Equal("stop", (string?)completion["choices"]![0]!["finish_reason"]);

        var models = await Json(await _user.GetAsync("/v1/models"));
        Assert.Equal("list", (string?)models["object"]);
        Assert.NotEqual("local", (string?)models["data"]![0]!["id"]);
        Assert.True((int)models["data"]![0]!["context_length"]! > 0);
        var current = await Json(await _user.GetAsync("/api/local/models/current"));
        Assert.Equal((string?)models["data"]![0]!["id"], (string?)current["modelId"]);
        Assert.Equal(_app.Services.GetRequiredService<HostInstance>().Id, (string?)current["instanceId"]);
    }

    [Fact]
    public async Task An_approval_for_this_chat_is_granted_listed_covers_later_requests_of_its_shape_and_is_revoked()
    {
        var folder = Programs.NewFolder();
        var id = (string)(await Json(await _user.PostAsJsonAsync("/api/sessions", new { path = folder })))["sessionId"]!;
        await _app.Services.GetRequiredService<AgentProcessManager>().Get(id)!.WaitForReadyAsync(default);
        // The agent asks on its events route; the session then waits for the person unless a grant answered at once.
        async Task<string> Ask(string requestId, string file)
        {
            var target = Path.Combine(folder, file);
            var asked = await _user.PostAsJsonAsync($"/api/agent/{id}/events", new { type = "hitl_request", id = requestId, action = "create", target, description = "create " + target });
            Assert.Equal(HttpStatusCode.NoContent, asked.StatusCode);
            return (string)(await Json(await _user.GetAsync($"/api/sessions/{id}")))["state"]!;
        }

        Assert.Equal("awaitingHitl", await Ask("r1", "a.txt"));
        var answered = await Json(await _user.PostAsJsonAsync($"/api/sessions/{id}/hitl", new { approved = true, request_id = "r1", scope = "chat" }));
        Assert.Equal(("create", folder), ((string?)answered["granted"], (string?)answered["root"]));
        Assert.Equal("create", (string?)(await Json(await _user.GetAsync($"/api/sessions/{id}/grants")))[0]!["category"]);
        await _user.PostAsJsonAsync($"/api/agent/{id}/events", new { type = "turn_end" });
        Assert.Equal("running", await Ask("r2", "b.txt"));

        Assert.Equal(HttpStatusCode.NoContent, (await _user.DeleteAsync($"/api/sessions/{id}/grants/create")).StatusCode);
        Assert.Empty((await Json(await _user.GetAsync($"/api/sessions/{id}/grants"))).AsArray());
        Assert.Equal("awaitingHitl", await Ask("r3", "c.txt"));
    }

    [Fact]
    public async Task Pending_files_are_listed_for_an_agent_with_default_settings()
    {
        var folder = Programs.NewFolder();
        Directory.CreateDirectory(Path.Combine(folder, ".filer"));
        File.WriteAllText(Path.Combine(folder, ".filer", "compiled-rules.json"),
            """{"schema_version": 1, "source_hash": "test", "compiled_at": "2025-01-01T00:00:00Z", "rules": [{"id": "file-text", "trigger": {"type": "File", "event": "created", "pattern": "*.txt"}, "action": "file the text", "capability_refs": [], "output_template": ""}]}""");
        File.WriteAllText(Path.Combine(folder, "note.txt"), "buy milk");
        // Only a file written since the agent started counts; this one is dated after its start.
        File.SetLastWriteTimeUtc(Path.Combine(folder, "note.txt"), DateTime.UtcNow.AddMinutes(5));
        var agent = await Json(await _user.PostAsJsonAsync("/api/agents", new { folderPath = folder }));

        var pending = await Json(await _user.GetAsync($"/api/agents/{(string)agent["id"]!}/pending-files"));
        Assert.Equal(["note.txt"], pending["files"]!.AsArray().Select(f => (string?)f));
    }

    [Fact]
    public async Task A_chat_session_streams_a_turn_through_its_dalradex_child_and_keeps_it_in_the_transcript()
    {
        await _user.PostAsJsonAsync("/api/local/models/download", new { modelId = "gguf:qwen3-fast" });
        var folder = Programs.NewFolder();
        var channelId = (string)(await Json(await _user.PostAsJsonAsync("/api/channels", new { path = folder })))["channelId"]!;
        var created = await Json(await _user.PostAsJsonAsync("/api/sessions", new { channel_id = channelId, path = folder }));
        var id = (string)created["sessionId"]!;

        async Task<List<(string Name, JsonNode Data)>> Turn(string content)
        {
            using var turn = await _user.PostAsJsonAsync($"/api/sessions/{id}/chat", new { content });
            Assert.Equal("text/event-stream", turn.Content.Headers.ContentType?.MediaType);
            return (await turn.Content.ReadAsStringAsync()).Split("\n\n", StringSplitOptions.RemoveEmptyEntries)
                .Select(frame => frame.Split('\n'))
                .Select(lines => (Name: lines[0]["event: ".Length..], Data: JsonNode.Parse(lines[1]["data: ".Length..])!))
                .ToList();
        }

        var events = await Turn("Say hello to the team");
        Assert.Equal("turn_end", events[^1].Name);
        Assert.DoesNotContain(events, e => e.Name == "error");
        var text = string.Concat(events.Where(e => e.Name == "text_delta").Select(e => (string?)e.Data["content"]));
        Assert.Contains("Say hello to the team", text);

        var history = await Json(await _user.GetAsync($"/api/sessions/{id}/history"));
        Assert.Equal(["user", "assistant"], history.AsArray().Select(m => (string?)m!["role"]));
        Assert.Equal(text, (string?)history[1]!["content"]);
        Assert.Equal("local", (string?)history[1]!["model"]!["provider"]);
        Assert.Equal("local", (string?)events.Single(e => e.Name == "model").Data["provider"]);

        // A question on the local route is answered from the folder's own index, without the agent.
        var answer = await Turn("What is in this folder?");
        Assert.Equal(["reference", "text_delta"], answer.Select(e => e.Name).Distinct().Take(2));
        Assert.Equal("turn_end", answer[^1].Name);

        var listed = await Json(await _user.GetAsync($"/api/channels/{channelId}/sessions"));
        Assert.Equal(id, (string?)Assert.Single(listed.AsArray())!["id"]);
    }
}

