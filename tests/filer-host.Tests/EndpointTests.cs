/*
 * Starts a real ASP.NET Core host on a free loopback port with the program's service
 * registrations, the loopback bearer scheme as the fallback policy and the MCP endpoint map. It
 * then calls the routes through a client that holds a LocalUser token. InitializeAsync starts a
 * host before each test, and DisposeAsync stops the agent process manager before the app. The
 * plugin test restarts the host with a plugin runtime command by calling both methods itself. The
 * checks cover token refusal, kept provider secrets, explorer file operations, the local model and
 * /v1 gateway, approval grants, pending files, streamed chat through a dalradex child, plugin
 * routes and embedding drift.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using DalraDex.Mcp.Channels;
using DalraDex.Mcp.Extensions;
using DalraDex.Mcp.Hosting;
using DalraDex.Mcp.Plugins.Runtime;
using DalraDex.Mcp.Sessions;
using DalraDex.Mcp.Tools;
using DalraDex.Rag.Extensions;
using DalraDex.Rag.Services;
using DalraDex.Search.Extensions;
using FluxIndex.Core.Domain.ValueObjects;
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
    /// <summary>
    /// A single instance both issues the client's token and validates incoming ones. It is
    /// registered as a singleton so the app uses this same object.
    /// </summary>
    private readonly HostCredentials _credentials = new();
    /// <summary>
    /// The app, the client and the URL are set in StartAsync and replaced when the plugin test
    /// restarts the host.
    /// </summary>
    private WebApplication _app = null!;
    private HttpClient _user = null!;
    private string _url = null!;

    // The local model cache (LMSupply's) under the test run's temporary home.
    static EndpointTests() => Environment.SetEnvironmentVariable("LMSUPPLY_CACHE_DIR", Path.Combine(Programs.Home, "models"));

    /// <summary>
    /// xUnit runs this before each test. A null runtime leaves the plugin runtime command at its
    /// default.
    /// </summary>
    public Task InitializeAsync() => StartAsync(pluginRuntime: null);

    // The host as the program joins it, with the given plugin runtime command (FILER_PLUGIN_RUNTIME_CMD's setting).
    private async Task StartAsync(string? pluginRuntime)
    {
        // Each start gets a new data folder, so the RAG data and channels of a restarted host
        // begin empty.
        var data = Programs.NewFolder();
        // Binding port 0 lets the OS pick a free port. The listener is disposed before the app
        // binds, so the port is free for UseUrls.
        using (var probe = new TcpListener(IPAddress.Loopback, 0))
        {
            probe.Start();
            _url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        }

        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(_url);
        // Clearing the log providers keeps the host's logging out of the test output.
        builder.Logging.ClearProviders();
        // The offline and chat features are both enabled on the same local model id. The agent
        // process is pointed at the dalradex binary and at this host's own URL, so sessions call
        // back into this host.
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
        // Only the plugin test passes a command, which becomes PluginRuntimeOptions.Command.
        if (pluginRuntime is not null)
            services.Configure<PluginRuntimeOptions>(o => o.Command = pluginRuntime);
        services.Configure<ChannelOptions>(o => o.ChannelsBasePath = Path.Combine(data, "channels"));
        services.AddSingleton(_credentials);
        services.AddSingleton<HostInstance>();
        // The bearer handler validates tokens with _credentials, so only tokens issued by this
        // instance authenticate.
        services.AddAuthentication(LoopbackAuthentication.Scheme)
            .AddLoopbackBearer(o => o.ValidateToken = _credentials.Validate);
        // The fallback policy applies to every endpoint that has no policy of its own, which is
        // why the anonymous requests below get 401.
        services.AddAuthorizationBuilder()
            .SetFallbackPolicy(new AuthorizationPolicyBuilder(LoopbackAuthentication.Scheme).RequireAuthenticatedUser().Build());

        _app = builder.Build();
        // Authentication runs before authorization so the user is known when the policy is
        // checked.
        _app.UseAuthentication();
        _app.UseAuthorization();
        _app.MapFilerMcpEndpoints();
        await _app.StartAsync();

        // The three-minute timeout allows for the model download and agent turns some tests wait
        // on.
        _user = new HttpClient { BaseAddress = new Uri(_url), Timeout = TimeSpan.FromMinutes(3) };
        _user.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _credentials.Issue(ClientKind.LocalUser, null));
    }

    /// <summary>
    /// The client is disposed first and then the agent process manager, so dalradex children stop
    /// before the app is disposed.
    /// </summary>
    public async Task DisposeAsync()
    {
        _user.Dispose();
        await _app.Services.GetRequiredService<AgentProcessManager>().DisposeAsync();
        await _app.DisposeAsync();
    }

    /// <summary>
    /// The body is read before the status check so a failed assertion shows the status code and the
    /// body. A success is parsed as JSON.
    /// </summary>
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
        // A request with no Authorization header is refused.
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.GetAsync("/api/status")).StatusCode);
        anonymous.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", "forged");
        // An unknown token is refused on a POST route as well.
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.PostAsJsonAsync("/api/sessions", new { })).StatusCode);

        var status = await Json(await _user.GetAsync("/api/status"));
        // The data folder is new for each start, so the status starts with zero entries.
        Assert.Equal(0, (int)status["totalEntries"]!);
        var config = await Json(await _user.GetAsync("/api/config/"));
        Assert.Equal("local", (string?)config["chat"]!["provider"]);
        Assert.False((bool)(await Json(await _user.GetAsync("/api/account")))["enabled"]!);

        // The plugin MCP endpoint answers on its own when no plugin runtime is configured: no tools, not an error.
        var tools = await Json(await _user.PostAsJsonAsync("/plugins/mcp", new { jsonrpc = "2.0", id = 1, method = "tools/list" }));
        Assert.Empty(tools["result"]!["tools"]!.AsArray());
    }

    [Fact]
    public async Task Saved_provider_secrets_stay_when_a_later_save_sends_no_key_and_an_empty_header_map()
    {
        // The GUID suffix gives the provider a name that no earlier saved config can already hold.
        var name = "team-" + Guid.NewGuid().ToString("N");
        // The status request names the provider and its endpoint, and the answer maps provider
        // names to whether a key or headers are saved.
        var address = new { providers = new[] { new { name, endpoint = "http://127.0.0.1:1234" } } };
        // Saves one provider with PUT and asserts "updated", then returns the secret status for
        // it.
        async Task<JsonNode> SaveAsync(object provider)
        {
            Assert.True((bool)(await Json(await _user.PutAsJsonAsync("/api/config/secrets", new { providers = new[] { provider } })))["updated"]!);
            return await Json(await _user.PostAsJsonAsync("/api/config/secrets/status", address));
        }

        await SaveAsync(new { name, apiKey = "k1", headers = new Dictionary<string, string> { ["X-Team"] = "filer" }, endpoint = "http://127.0.0.1:1234" });
        // The second save sends no apiKey and an empty header map. Both flags must stay true, so
        // the key "k1" and the X-Team header from the first save survive.
        var status = await SaveAsync(new { name, headers = new Dictionary<string, string>(), endpoint = "http://127.0.0.1:1234" });

        Assert.True((bool)status["chatApiKeysSaved"]![name]!);
        Assert.True((bool)status["chatHeadersSaved"]![name]!);
    }

    [Fact]
    public async Task Explorer_creates_moves_lists_probes_and_previews_and_refuses_a_folder_moved_into_itself()
    {
        var root = Programs.NewFolder();
        var folder = Path.Combine(root, "Reports");
        Assert.Equal(HttpStatusCode.OK, (await _user.PostAsJsonAsync("/api/files/create-folder", new { path = folder })).StatusCode);
        // Creating the same folder again must answer with the code item_exists. Its status code is
        // not checked.
        var created = await _user.PostAsJsonAsync("/api/files/create-folder", new { path = folder });
        Assert.Equal("item_exists", (string?)(await created.Content.ReadFromJsonAsync<JsonNode>())!["code"]);
        File.WriteAllText(Path.Combine(root, "a.txt"), "a");

        // The destination is a folder, so the returned path is the file inside it,
        // <root>/Reports/a.txt.
        var moved = await Json(await _user.PostAsJsonAsync("/api/files/move", new { path = Path.Combine(root, "a.txt"), destination = folder }));
        Assert.Equal(Path.Combine(folder, "a.txt"), (string?)moved["path"]);
        var listed = await Json(await _user.PostAsJsonAsync("/api/files/list", new { path = folder }));
        Assert.Contains("a.txt", listed.ToJsonString());

        var access = await Json(await _user.PostAsJsonAsync("/api/files/access", new { path = folder }));
        Assert.True((bool)access["canCreateFiles"]!);
        var text = await Json(await _user.PostAsJsonAsync("/api/files/text", new { path = Path.Combine(folder, "a.txt") }));
        Assert.Equal("a", (string?)text["text"]);
        // These bytes contain a zero byte, and the text route must refuse them with 422 and
        // item_not_text.
        File.WriteAllBytes(Path.Combine(folder, "b.bin"), [1, 0, 2]);
        var binary = await _user.PostAsJsonAsync("/api/files/text", new { path = Path.Combine(folder, "b.bin") });
        Assert.Equal(HttpStatusCode.UnprocessableEntity, binary.StatusCode);
        Assert.Contains("item_not_text", await binary.Content.ReadAsStringAsync());

        // Copying a folder onto itself must give 409 with item_into_itself.
        var into = await _user.PostAsJsonAsync("/api/files/copy", new { path = folder, destination = folder });
        Assert.Equal(HttpStatusCode.Conflict, into.StatusCode);
        Assert.Equal("item_into_itself", (string?)(await into.Content.ReadFromJsonAsync<JsonNode>())!["code"]);

        // Replacing the folder that holds the item would take the item with it: it is placed beside that folder instead.
        var inner = Path.Combine(Directory.CreateDirectory(Path.Combine(root, "notes")).FullName, "notes");
        File.WriteAllText(inner, "keep");
        // The source is <root>/notes/notes, and the target with the same name is its own parent
        // folder. The source must still read "keep" after the copy, and the copy lands at the
        // returned path.
        var copied = await Json(await _user.PostAsJsonAsync("/api/files/copy", new { path = inner, destination = root, overwrite = true }));
        Assert.Equal(("keep", "keep"), (File.ReadAllText(inner), File.ReadAllText((string)copied["path"]!)));
        // The move is also expected to succeed and to report a path whose text is "keep".
        var movedOut = await Json(await _user.PostAsJsonAsync("/api/files/move", new { path = inner, destination = root, overwrite = true }));
        Assert.Equal("keep", File.ReadAllText((string)movedOut["path"]!));
    }

    [Fact]
    public async Task Local_model_downloads_then_serves_v1_models_and_chat_completions_from_the_stand_in()
    {
        // The download answers with a stream of progress events, and one of them must be of type
        // Complete.
        var download = await _user.PostAsJsonAsync("/api/local/models/download", new { modelId = "gguf:qwen3-fast" });
        Assert.Contains("\"type\":\"Complete\"", await download.Content.ReadAsStringAsync());
        // After the download, describe must report the model as cached.
        var described = await Json(await _user.GetAsync("/api/local/models/describe?ids=gguf:qwen3-fast"));
        Assert.True((bool)described[0]!["cached"]!);

        // The model id "local" is requested, and the reply is expected to repeat the question's
        // text and finish with "stop".
        var completion = await Json(await _user.PostAsJsonAsync("/v1/chat/completions", new
        {
            model = "local",
            messages = new[] { new { role = "user", content = "Name the capital of France" } },
        }));
        Assert.Contains("capital of France", (string?)completion["choices"]![0]!["message"]!["content"]);
        Assert.Equal("stop", (string?)completion["choices"]![0]!["finish_reason"]);

        var models = await Json(await _user.GetAsync("/v1/models"));
        Assert.Equal("list", (string?)models["object"]);
        // The first listed id is the concrete model id, not "local". It must have a positive
        // context length and match the host's current model and HostInstance id.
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
        // Creating a session for a folder starts a dalradex child, and the test waits until it is
        // ready before posting agent events.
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
        // Approving r1 with scope "chat" grants the "create" category for the session folder,
        // which the grants list then shows.
        var answered = await Json(await _user.PostAsJsonAsync($"/api/sessions/{id}/hitl", new { approved = true, request_id = "r1", scope = "chat" }));
        Assert.Equal(("create", folder), ((string?)answered["granted"], (string?)answered["root"]));
        Assert.Equal("create", (string?)(await Json(await _user.GetAsync($"/api/sessions/{id}/grants")))[0]!["category"]);
        // A turn_end event is posted before the next request is made.
        await _user.PostAsJsonAsync($"/api/agent/{id}/events", new { type = "turn_end" });
        // A second create in the same folder is answered by the grant, so the session stays
        // "running" instead of waiting.
        Assert.Equal("running", await Ask("r2", "b.txt"));

        // Revoking the create grant answers 204 and empties the list, so the third request waits
        // again.
        Assert.Equal(HttpStatusCode.NoContent, (await _user.DeleteAsync($"/api/sessions/{id}/grants/create")).StatusCode);
        Assert.Empty((await Json(await _user.GetAsync($"/api/sessions/{id}/grants"))).AsArray());
        Assert.Equal("awaitingHitl", await Ask("r3", "c.txt"));
    }

    [Fact]
    public async Task Pending_files_are_listed_for_an_agent_with_default_settings()
    {
        var folder = Programs.NewFolder();
        Directory.CreateDirectory(Path.Combine(folder, ".filer"));
        // The agent reads its rules from .filer/compiled-rules.json, which is filled from
        // WorkingAgentTests.CompiledRules.
        File.WriteAllText(Path.Combine(folder, ".filer", "compiled-rules.json"), WorkingAgentTests.CompiledRules());
        File.WriteAllText(Path.Combine(folder, "note.txt"), "buy milk");
        // Only a file written since the agent started counts; this one is dated after its start.
        File.SetLastWriteTimeUtc(Path.Combine(folder, "note.txt"), DateTime.UtcNow.AddMinutes(5));
        // The agent is created after the file was written, and its id selects the pending-files
        // route.
        var agent = await Json(await _user.PostAsJsonAsync("/api/agents", new { folderPath = folder }));

        var pending = await Json(await _user.GetAsync($"/api/agents/{(string)agent["id"]!}/pending-files"));
        Assert.Equal(["note.txt"], pending["files"]!.AsArray().Select(f => (string?)f));
    }

    [Fact]
    public async Task A_chat_session_streams_a_turn_through_its_dalradex_child_and_keeps_it_in_the_transcript()
    {
        // The model is downloaded first for the local chat route. The response is not checked.
        await _user.PostAsJsonAsync("/api/local/models/download", new { modelId = "gguf:qwen3-fast" });
        var folder = Programs.NewFolder();
        // The session is created inside a new channel, which the channel's session list must later
        // show.
        var channelId = (string)(await Json(await _user.PostAsJsonAsync("/api/channels", new { path = folder })))["channelId"]!;
        var created = await Json(await _user.PostAsJsonAsync("/api/sessions", new { channel_id = channelId, path = folder }));
        var id = (string)created["sessionId"]!;

        // Splits the event stream into frames at blank lines and expects each frame to be exactly
        // an "event:" line followed by a "data:" line. For example, "event: turn_end\ndata: {}"
        // becomes ("turn_end", {}).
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
        // The text deltas joined together must contain the prompt, and that joined text must equal
        // the stored assistant message.
        var text = string.Concat(events.Where(e => e.Name == "text_delta").Select(e => (string?)e.Data["content"]));
        Assert.Contains("Say hello to the team", text);

        var history = await Json(await _user.GetAsync($"/api/sessions/{id}/history"));
        // The history must hold exactly one user message followed by one assistant message, with
        // the model's provider recorded.
        Assert.Equal(["user", "assistant"], history.AsArray().Select(m => (string?)m!["role"]));
        Assert.Equal(text, (string?)history[1]!["content"]);
        Assert.Equal("local", (string?)history[1]!["model"]!["provider"]);
        Assert.Equal("local", (string?)events.Single(e => e.Name == "model").Data["provider"]);

        // A question on the local route is answered from the folder's own index, without the agent.
        var answer = await Turn("What is in this folder?");
        // Distinct keeps first-appearance order, so the answer must begin with a reference event
        // before any text delta.
        Assert.Equal(["reference", "text_delta"], answer.Select(e => e.Name).Distinct().Take(2));
        Assert.Equal("turn_end", answer[^1].Name);

        var listed = await Json(await _user.GetAsync($"/api/channels/{channelId}/sessions"));
        Assert.Equal(id, (string?)Assert.Single(listed.AsArray())!["id"]);
    }

    [Fact]
    public async Task Plugin_routes_answer_from_the_plugins_own_files_and_the_mcp_route_keeps_a_tools_text_and_isError()
    {
        // Disposes the host InitializeAsync started and starts one with the plugin runtime.
        // xUnit's DisposeAsync later cleans up the new one.
        await DisposeAsync();
        await StartAsync(Programs.PluginRuntime);
        var source = Programs.NewFolder();
        var src = Path.GetFileName(source);
        // Every command-backed entry runs "dotnet --version", whose output the checks below match
        // as a version number.
        const string Version = """["dotnet","--version"]""";
        // Writes a plugin folder with a README headed by the plugin's name and a plugin.json that
        // joins the name, version and declaration fields.
        void Plugin(string name, string version, string declarations)
        {
            Directory.CreateDirectory(Path.Combine(source, name));
            File.WriteAllText(Path.Combine(source, name, "README.md"), "# " + name);
            File.WriteAllText(Path.Combine(source, name, "plugin.json"), $$"""{"name":"{{name}}","version":"{{version}}",{{declarations}}}""");
        }
        // hello declares a shell permission, a working tool and a failing one, an explorer command
        // for .txt files, a prompt action and a command action, a settings button and a table
        // view.
        Plugin("hello", "1.0.0", $$$"""
            "permissions":["shell"],"tools":[{"id":"version","command":{{{Version}}}},{"id":"fail","command":["dotnet","no-such-command"]}],
            "commands":[{"id":"version","contexts":["explorer"],"fileExtensions":[".txt"],"command":{{{Version}}}}],
            "actions":[{"id":"summarize","fileExtensions":[".md"],"prompt":"Summarize {{paths}} as {{style}}"},{"id":"count","command":{{{Version}}}}],
            "settings":[{"key":"hello.test","type":"button","command":{{{Version}}}}],"views":[{"id":"main","kind":"table"}]
            """);
        // tally declares no tools and is installed from its own folder path instead of through the
        // source.
        Plugin("tally", "0.1.0", """ "tools":[] """);
        // Send uses GET when there is no body and POST when there is one, unless a method is
        // given.
        async Task<JsonNode> Send(string route, object? body = null, HttpMethod? method = null) => await Json(await _user.SendAsync(
            new HttpRequestMessage(method ?? (body is null ? HttpMethod.Get : HttpMethod.Post), route) { Content = body is null ? null : JsonContent.Create(body) }));
        async Task<JsonNode> Manager(string route, object? body = null) => await Send("/api/plugins/manager/" + route, body);

        // The source folder is registered by its path, and plugins are then named by the folder's
        // name, src.
        await Manager("sources", new { url = source });
        await Manager("plugins", new { source = src, name = "hello" });
        await Manager("plugins/from-url", new { url = Path.Combine(source, "tally") });
        Assert.Equal(["hello", "tally"], (await Manager("installed"))["plugins"]!.AsArray().Select(p => (string?)p!["name"]));

        // A tool's text comes back once, as the tool printed it; a failed tool stays an error.
        async Task<JsonNode> Call(string name) => (await Send("/plugins/mcp", new { jsonrpc = "2.0", id = 1, method = "tools/call", @params = new { name, arguments = new { } } }))["result"]!;
        var called = await Call("hello.version");
        // The single content item must be the version text exactly as dotnet printed it, with only
        // trailing whitespace allowed.
        Assert.Matches(@"^\d+\.\d+\.\d+\s*$", (string?)Assert.Single(called["content"]!.AsArray())!["text"]);
        Assert.Null(called["isError"]);
        // The failing tool's command exits with an error, and the call must report isError true.
        Assert.True((bool)(await Call("hello.fail"))["isError"]!);

        // Every manager answer comes from plugin.json and README.md; commands, actions and buttons run their command.
        Assert.Equal("shell", (string?)(await Manager($"permissions?source={src}&name=hello"))["permissions"]![0]);
        Assert.Equal("# hello", (string?)(await Manager($"readme?source={src}&name=hello"))["readme"]);
        Assert.Equal("hello.test", (string?)(await Manager("settings-schemas"))["schemas"]![0]!["settings"]![0]!["key"]);
        Assert.Equal("main", (string?)(await Manager("views"))["views"]![0]!["id"]);
        Assert.Equal("table", (string?)(await Manager("views/hello/main"))["kind"]);
        Assert.Equal(source, (string?)(await Manager("registry"))["sources"]![0]!["url"]);
        Assert.Equal("version", (string?)Assert.Single((await Manager("commands/for-context", new { context = "explorer", fileExtensions = new[] { ".txt" } }))["commands"]!.AsArray())!["id"]);
        Assert.Equal(["summarize", "count"], (await Manager("actions/for-context", new { files = new[] { "a.md" } }))["actions"]!.AsArray().Select(a => (string?)a!["id"]));
        // The prompt template fills {{paths}} with "a.md" and {{style}} with "haiku" from the
        // params.
        Assert.Equal("Summarize a.md as haiku", (string?)(await Manager("actions/render-prompt", new { plugin = "hello", actionId = "summarize", paths = new[] { "a.md" }, @params = new { style = "haiku" } }))["prompt"]);
        Assert.Matches(@"^\d+\.", (string?)(await Manager("actions/invoke-tool", new { plugin = "hello", actionId = "count", paths = new[] { "a.md" } }))["data"]);
        Assert.Matches(@"^\d+\.", (string?)(await Send("/api/plugins/runtime/commands/hello/version", new { args = new { } }))["markdown"]);
        Assert.Matches(@"^\d+\.", (string?)(await Send("/api/plugins/runtime/settings/actions/hello/hello.test", new { }))["markdown"]);

        // Rewriting hello in the source as 1.1.0 makes the update check offer that version, after
        // which apply and delete are checked.
        Plugin("hello", "1.1.0", """ "tools":[] """);
        Assert.Equal("1.1.0", (string?)(await Manager("updates/check", new { }))["updates"]![0]!["version"]);
        Assert.Equal(["hello"], (await Manager("updates/apply", new { source = src }))["updated"]!.AsArray().Select(n => (string?)n));
        Assert.True((bool)(await Send($"/api/plugins/manager/plugins/{src}/hello", method: HttpMethod.Delete))["changed"]!);
    }

    [Fact]
    public async Task Embedding_identity_names_why_the_stored_vectors_drifted()
    {
        var doc = Path.Combine(Programs.NewFolder(), "plan.md");
        File.WriteAllText(doc, "# Plan\n\nTomatoes and basil.\n");
        // Memorizing one file creates stored vectors for the detector to compare against.
        Assert.True((await _app.Services.GetRequiredService<VaultManagementTools>().MemorizeFile(doc)).Success);
        // The detector is resolved from a scope because it is not taken from the root provider
        // here.
        using var scope = _app.Services.CreateScope();
        var detector = scope.ServiceProvider.GetRequiredService<EmbeddingIdentityDetector>();
        async Task<string?> Reason() => (string?)(await Json(await _user.GetAsync("/api/embedding-identity")))["driftReason"];

        // The embedder computes another vector space than the stored vectors were made in...
        Assert.True(await detector.ObserveVectorSpaceRevisionAsync("hashed-words-v2"));
        Assert.Equal("vector-space-revision", await Reason());
        // ... or is another model than the one they were embedded with.
        Assert.True((await detector.EvaluateAsync(new EmbeddingIdentity { Provider = "local", Model = "hash-768", Dimension = 768 })).DriftDetected);
        Assert.Equal("fingerprint", await Reason());
    }
}
