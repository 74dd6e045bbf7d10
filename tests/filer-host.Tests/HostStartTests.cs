/*
 * Launches the built filer-host executable as a child process, with its home and model cache in a
 * fresh folder, and drives it as its launcher would. Start launches it with stdin and stdout
 * redirected. ReadyAsync waits for the ready line and parses its key=value fields, ConnectAsync
 * turns those fields into a client with a bearer token, and McpAsync posts a JSON-RPC body to the
 * root route. The host tests kill the process tree in finally so a failed assertion leaves no host
 * running. The media worker test instead speaks line-delimited JSON-RPC over stdin and stdout.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using LMSupply.Transcriber;
using TauriKit.Sidecar.Loopback;

namespace FilerHost.Tests;

/// <summary>The built filer-host started as the launcher starts it, and as the media worker child.</summary>
public class HostStartTests
{
    [Fact]
    public async Task The_host_announces_url_and_token_serves_health_without_a_token_and_its_routes_and_tools_only_with_it_and_stops_on_shutdown()
    {
        var home = Programs.NewFolder();
        using var host = Start(home);
        try
        {
            // The announced url must be the loopback address with the announced port, and the same
            // port is recorded in run/host.port under the home.
            var fields = await ReadyAsync(host);
            var url = fields["url"];
            Assert.Equal($"http://127.0.0.1:{fields["port"]}", url);
            Assert.Equal(int.Parse(fields["port"]), LoopbackPort.Recall(Path.Combine(home, "run", "host.port")));

            using var http = new HttpClient { BaseAddress = new Uri(url) };
            // The health route answers without a token. Every other route refuses a missing or
            // forged one.
            Assert.Equal(HttpStatusCode.OK, (await http.GetAsync("/health")).StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, (await http.GetAsync("/api/status")).StatusCode);
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", "forged");
            Assert.Equal(HttpStatusCode.Unauthorized, (await http.GetAsync("/api/status")).StatusCode);

            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", fields["token"]);
            Assert.Equal(HttpStatusCode.OK, (await http.GetAsync("/api/status")).StatusCode);
            var listed = await McpAsync(http, """{"jsonrpc":"2.0","id":1,"method":"tools/list"}""");
            // The MCP answer comes as an event stream. The first "data: " line holds the JSON-RPC
            // result, and [6..] strips the prefix.
            var tools = JsonNode.Parse(listed.Split('\n').First(l => l.StartsWith("data: ", StringComparison.Ordinal))[6..])!["result"]!["tools"]!.AsArray();
            Assert.Contains(tools, t => (string)t!["name"]! == "memorize_file");

            // The launcher's graceful stop: the host ends on its own, not by a kill.
            Assert.Equal(HttpStatusCode.Accepted, (await http.PostAsync("/shutdown", null)).StatusCode);
            // The host must exit by itself within 30 seconds and with code 0.
            Assert.True(host.WaitForExit(30_000));
            Assert.Equal(0, host.ExitCode);
        }
        finally
        {
            // Runs even after a clean exit, so that a failed assertion leaves no host or child
            // behind.
            host.Kill(entireProcessTree: true);
        }
    }

    [Fact]
    public async Task After_the_consented_download_local_chat_answers_with_sources_and_calls_tools_in_a_session_and_the_next_start_warms_the_model()
    {
        var (home, folder) = (Programs.NewFolder(), Programs.NewFolder());
        var note = Path.Combine(folder, "note.txt");
        File.WriteAllText(note, "The secret word is pomegranate.");
        using (var host = Start(home, "--AgentProcess:ExecutablePath=" + Programs.Dalradex))
        {
            try
            {
                using var http = await ConnectAsync(host);
                // Before any model is downloaded, a chat is refused with code
                // local_model_not_loaded.
                var noModel = await http.PostAsJsonAsync("/api/chat", new { message = "What is the secret word?" });
                Assert.Equal("local_model_not_loaded", (string?)(await noModel.Content.ReadFromJsonAsync<JsonNode>())!["code"]);
                Assert.Contains("Successfully memorized", await McpAsync(http, JsonSerializer.Serialize(
                    new { jsonrpc = "2.0", id = 2, method = "tools/call", @params = new { name = "memorize_file", arguments = new { filePath = note } } })));
                // The body is read in full to wait for the download to finish.
                await (await http.PostAsJsonAsync("/api/local/models/download", new { modelId = "gguf:qwen3-balanced" })).Content.ReadAsStringAsync();

                // The chat answers from the memorized note and names that note as its first
                // source.
                var answer = await (await http.PostAsJsonAsync("/api/chat", new { message = "What is the secret word?" })).Content.ReadFromJsonAsync<JsonNode>();
                Assert.Contains("pomegranate", (string?)answer!["content"]);
                Assert.Equal(note, (string?)answer["sources"]![0]!["sourcePath"]);

                var session = (string)(await (await http.PostAsJsonAsync("/api/sessions", new { path = folder })).Content.ReadFromJsonAsync<JsonNode>())!["sessionId"]!;
                // A turn whose content is "/call ReadFile {json}". The events must come in the
                // order tool_start, tool_end, then text_delta, and the text between tool_end and
                // the first text_delta must contain the note's word.
                var turn = await (await http.PostAsJsonAsync($"/api/sessions/{session}/chat", new { content = "/call ReadFile " + JsonSerializer.Serialize(new { path = note }) })).Content.ReadAsStringAsync();
                var (start, end, text) = (turn.IndexOf("event: tool_start"), turn.IndexOf("event: tool_end"), turn.IndexOf("event: text_delta"));
                Assert.True(0 <= start && start < end && end < text, turn);
                Assert.Contains("pomegranate", turn[end..text]);
            }
            finally
            {
                host.Kill(entireProcessTree: true);
            }
        }

        // The restart uses the same home, where the model was downloaded. It is polled up to 50
        // times at 200 ms, about 10 seconds, until a current model appears.
        using var restarted = Start(home);
        try
        {
            using var http = await ConnectAsync(restarted);
            // The warm-up runs beside the start, without any chat.
            string? modelId = null;
            for (var tries = 0; modelId is null && tries < 50; tries++)
            {
                await Task.Delay(200);
                modelId = (string?)(await http.GetFromJsonAsync<JsonNode>("/api/local/models/current"))!["modelId"];
            }
            Assert.NotNull(modelId);
        }
        finally
        {
            restarted.Kill(entireProcessTree: true);
        }
    }

    [Fact]
    public async Task Account_sign_in_with_its_server_unreachable_answers_a_failure_code_and_records_it()
    {
        // Binding and then stopping the listener yields a loopback port with nothing listening on
        // it.
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var closed = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        using var host = Start(Programs.NewFolder(), $"--FilerAccount:Issuer={closed}", "--FilerAccount:ClientId=filer-tests");
        try
        {
            using var http = await ConnectAsync(host);
            var signIn = await http.PostAsync("/api/account/sign-in", null);
            // The failed sign-in answers 502 with code account_unreachable, and the account route
            // then reports that code as lastFailure.
            Assert.Equal(HttpStatusCode.BadGateway, signIn.StatusCode);
            Assert.Equal("account_unreachable", (string?)JsonNode.Parse(await signIn.Content.ReadAsStringAsync())!["code"]);
            Assert.Equal("account_unreachable", (string?)JsonNode.Parse(await http.GetStringAsync("/api/account"))!["lastFailure"]);
        }
        finally
        {
            host.Kill(entireProcessTree: true);
        }
    }

    [Fact]
    public async Task The_media_worker_answers_ping_and_transcribes_with_the_model_it_loaded()
    {
        var home = Programs.NewFolder();
        var models = Path.Combine(home, "models");
        // Loads and disposes the "tiny" transcriber so its files are in the cache before the
        // worker starts.
        await (await LocalTranscriber.LoadAsync(new TranscriberOptions { ModelId = "tiny", CacheDirectory = models })).DisposeAsync();
        var clip = Path.Combine(home, "clip.wav");
        File.WriteAllBytes(clip, new byte[64]);
        using var worker = Start(home, "--media-worker");
        var id = 0;
        // Writes one request line with the next id and reads one response line, allowing 30
        // seconds for it.
        async Task<JsonNode> Call(string method, object? @params = null)
        {
            var request = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = ++id, ["method"] = method, ["params"] = JsonSerializer.SerializeToNode(@params) };
            await worker.StandardInput.WriteLineAsync(request.ToJsonString());
            await worker.StandardInput.FlushAsync();
            return JsonNode.Parse((await worker.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(30)))!)!;
        }

        try
        {
            var ping = await Call("ping");
            // ping reports the worker's own process id and that no model is loaded yet. A
            // transcribe call before load answers an error with code -32010 instead of a result.
            Assert.Equal((worker.Id, false), ((int)ping["result"]!["pid"]!, (bool)ping["result"]!["loaded"]!));
            Assert.Equal(-32010, (int)(await Call("transcribe", new { path = clip, requestId = "r0" }))["error"]!["code"]!);

            var loaded = await Call("load", new { modelId = "tiny", cacheDirectory = models });
            Assert.Equal("tiny", (string)loaded["result"]!["modelId"]!);
            var text = (string)(await Call("transcribe", new { path = clip, requestId = "r1" }))["result"]!["text"]!;
            // After the load, the transcribed text mentions the clip's file name.
            Assert.Contains("clip.wav", text);
        }
        finally
        {
            // Closing stdin is the signal the worker ends on, and it must exit within 10 seconds.
            worker.StandardInput.Close();
            Assert.True(worker.WaitForExit(10_000));
        }
    }

    /// <summary>The ready line's fields (port, url, token), read from the started host's stdout.</summary>
    private static async Task<Dictionary<string, string>> ReadyAsync(Process host)
    {
        // Continuations run asynchronously, so the awaiting test does not continue on the
        // output-reading thread. TrySetResult ignores any later ready line.
        var ready = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        host.OutputDataReceived += (_, e) => { if (e.Data?.StartsWith("FILER_HOST_READY ", StringComparison.Ordinal) == true) ready.TrySetResult(e.Data); };
        host.BeginOutputReadLine();
        // For example, "FILER_HOST_READY port=5000 url=... token=abc" drops the first word, splits
        // each field at its first '=', and unescapes each value.
        return (await ready.Task.WaitAsync(TimeSpan.FromSeconds(60))).Split(' ').Skip(1)
            .Select(f => f.Split('=', 2)).ToDictionary(kv => kv[0], kv => Uri.UnescapeDataString(kv[1]));
    }

    private static async Task<HttpClient> ConnectAsync(Process host)
    {
        var fields = await ReadyAsync(host);
        var http = new HttpClient { BaseAddress = new Uri(fields["url"]) };
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", fields["token"]);
        return http;
    }

    private static async Task<string> McpAsync(HttpClient http, string body)
    {
        // The MCP endpoint is served at the root route. The Accept header allows either a JSON or
        // an event-stream answer.
        using var request = new HttpRequestMessage(HttpMethod.Post, "/") { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        request.Headers.Accept.ParseAdd("application/json, text/event-stream");
        return await (await http.SendAsync(request)).Content.ReadAsStringAsync();
    }

    private static Process Start(string home, params string[] args)
    {
        // Stdout is redirected for ReadyAsync and the media worker, and stdin for the worker's
        // requests. The environment points the host's home and model cache at the given folder.
        var start = new ProcessStartInfo(Programs.FilerHost, args)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            Environment = { ["FILER_HOME"] = home, ["LMSUPPLY_CACHE_DIR"] = Path.Combine(home, "models") },
        };
        return Process.Start(start)!;
    }
}
