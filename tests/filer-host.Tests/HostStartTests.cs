using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Net.Http.Headers;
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
    public async Task The_host_announces_url_and_token_serves_health_without_a_token_and_its_routes_and_tools_only_with_it()
    {
        var home = Programs.NewFolder();
        using var host = Start(home);
        try
        {
            var fields = await ReadyAsync(host);
            var url = fields["url"];
            Assert.Equal($"http://127.0.0.1:{fields["port"]}", url);
            Assert.Equal(int.Parse(fields["port"]), LoopbackPort.Recall(Path.Combine(home, "run", "host.port")));

            using var http = new HttpClient { BaseAddress = new Uri(url) };
            Assert.Equal(HttpStatusCode.OK, (await http.GetAsync("/health")).StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, (await http.GetAsync("/api/status")).StatusCode);
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", "forged");
            Assert.Equal(HttpStatusCode.Unauthorized, (await http.GetAsync("/api/status")).StatusCode);

            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", fields["token"]);
            Assert.Equal(HttpStatusCode.OK, (await http.GetAsync("/api/status")).StatusCode);
            using var list = new HttpRequestMessage(HttpMethod.Post, "/") { Content = new StringContent("""{"jsonrpc":"2.0","id":1,"method":"tools/list"}""", Encoding.UTF8, "application/json") };
            list.Headers.Accept.ParseAdd("application/json, text/event-stream");
            var listed = await (await http.SendAsync(list)).Content.ReadAsStringAsync();
            var tools = JsonNode.Parse(listed.Split('\n').First(l => l.StartsWith("data: ", StringComparison.Ordinal))[6..])!["result"]!["tools"]!.AsArray();
            Assert.Contains(tools, t => (string)t!["name"]! == "memorize_file");
        }
        finally
        {
            host.Kill(entireProcessTree: true);
        }
    }

    [Fact]
    public async Task Account_sign_in_with_its_server_unreachable_answers_a_failure_code_and_records_it()
    {
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var closed = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        using var host = Start(Programs.NewFolder(), $"--FilerAccount:Issuer={closed}", "--FilerAccount:ClientId=filer-tests");
        try
        {
            var fields = await ReadyAsync(host);
            using var http = new HttpClient { BaseAddress = new Uri(fields["url"]) };
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", fields["token"]);
            var signIn = await http.PostAsync("/api/account/sign-in", null);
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
        await (await LocalTranscriber.LoadAsync(new TranscriberOptions { ModelId = "tiny", CacheDirectory = models })).DisposeAsync();
        var clip = Path.Combine(home, "clip.wav");
        File.WriteAllBytes(clip, new byte[64]);
        using var worker = Start(home, "--media-worker");
        var id = 0;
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
            Assert.Equal((worker.Id, false), ((int)ping["result"]!["pid"]!, (bool)ping["result"]!["loaded"]!));
            Assert.Equal(-32010, (int)(await Call("transcribe", new { path = clip, requestId = "r0" }))["error"]!["code"]!);

            var loaded = await Call("load", new { modelId = "tiny", cacheDirectory = models });
            Assert.Equal("tiny", (string)loaded["result"]!["modelId"]!);
            var text = (string)(await Call("transcribe", new { path = clip, requestId = "r1" }))["result"]!["text"]!;
            Assert.Contains("clip.wav", text);
        }
        finally
        {
            worker.StandardInput.Close();
            Assert.True(worker.WaitForExit(10_000));
        }
    }

    /// <summary>The fields of the host's ready line.</summary>
    private static async Task<Dictionary<string, string>> ReadyAsync(Process host)
    {
        var ready = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        host.OutputDataReceived += (_, e) => { if (e.Data?.StartsWith("FILER_HOST_READY ", StringComparison.Ordinal) == true) ready.TrySetResult(e.Data); };
        host.BeginOutputReadLine();
        return (await ready.Task.WaitAsync(TimeSpan.FromSeconds(60))).Split(' ').Skip(1)
            .Select(f => f.Split('=', 2)).ToDictionary(kv => kv[0], kv => Uri.UnescapeDataString(kv[1]));
    }

    private static Process Start(string home, params string[] args)
    {
        var start = new ProcessStartInfo(Programs.FilerHost, args)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            Environment = { ["FILER_HOME"] = home, ["LMSUPPLY_CACHE_DIR"] = Path.Combine(home, "models") },
        };
        return Process.Start(start)!;
    }
}
