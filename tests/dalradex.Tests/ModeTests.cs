/*
 * Runs the dalradex executable once per mode (--complete, --list-skills, --probe and --http)
 * through the Dalradex helper. The one-shot modes get a JSON request on stdin and are judged by
 * exit code, the JSON on stdout and tagged lines on stderr. Tests that need a model gateway start
 * a FakeHost and pass its URL through Dalradex.Environment, while a null URL means no host at all.
 * The HTTP session test instead feeds requests into the host's Inbox channel and reads the child's
 * events back one at a time with Next. Each test gets its own temporary home, made when the
 * instance is built and deleted in Dispose.
 */
using System.Text.Json;
using MelnoTro.Host.Protocol;

namespace DalraDex.Tests;

/// <summary>Each mode of dalradex through its own start, as the host and the launcher run it.</summary>
public sealed class ModeTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets a fresh directory with this
    /// prefix for its config, skills and session files.
    /// </summary>
    private readonly string _home = Directory.CreateTempSubdirectory("dalradex-test-").FullName;

    /// <summary>
    /// The delete is recursive because the child writes nested session folders and transcripts
    /// under the home.
    /// </summary>
    public void Dispose() => Directory.Delete(_home, recursive: true);

    [Fact]
    public async Task Complete_answers_a_request_on_stdin_through_the_hosts_gateway()
    {
        await using var host = await FakeHost.StartAsync();

        // The raw string is the request written to the child's stdin. The environment points the
        // child at this home and at the fake host's URL.
        var (exit, stdout, stderr) = await Dalradex.RunAsync("--complete", """{"prompt":"hello there"}""", Dalradex.Environment(_home, host.Url));

        // Passing stderr as the message makes a nonzero exit show what the child printed.
        Assert.True(exit == 0, stderr);
        using var reply = JsonDocument.Parse(stdout);
        Assert.True(reply.RootElement.GetProperty("ok").GetBoolean(), stdout);
        Assert.Equal("Echo: hello there", reply.RootElement.GetProperty("text").GetString());
    }

    [Fact]
    public async Task Complete_goes_through_the_hosts_gateway_when_the_only_configured_provider_is_one_dalradex_does_not_register()
    {
        await using var host = await FakeHost.StartAsync();
        // This config names only the xai provider with a key. With FILER_CHAT_PROVIDER set to it,
        // the expected "Echo: " reply can only have come from the fake host's gateway.
        File.WriteAllText(Path.Combine(_home, "ironhive-config.yaml"), "xai:\n  apiKey: xai-key\n");
        var env = Dalradex.Environment(_home, host.Url);
        env["FILER_CHAT_PROVIDER"] = "xai";

        var (exit, stdout, stderr) = await Dalradex.RunAsync("--complete", """{"prompt":"hello there"}""", env);

        Assert.True(exit == 0, stderr);
        Assert.Equal("Echo: hello there", JsonDocument.Parse(stdout).RootElement.GetProperty("text").GetString());
    }

    [Fact]
    public async Task Complete_refuses_a_request_without_a_prompt_and_start_fails_without_a_provider()
    {
        await using var host = await FakeHost.StartAsync();
        // An empty object carries no prompt. The refusal is exit code 2 with errorClass
        // "bad-request" on stdout, which differs from the start failure checked next.
        var (badExit, badOut, _) = await Dalradex.RunAsync("--complete", "{}", Dalradex.Environment(_home, host.Url));
        Assert.Equal(2, badExit);
        Assert.Equal("bad-request", JsonDocument.Parse(badOut).RootElement.GetProperty("errorClass").GetString());

        // No host and no provider configured: the start fails with the tagged line the host reads.
        var (exit, stdout, stderr) = await Dalradex.RunAsync("--complete", """{"prompt":"hi"}""", Dalradex.Environment(_home, null));
        Assert.NotEqual(0, exit);
        // A failed start writes nothing to stdout, so the host has only the stderr line to read.
        Assert.Empty(stdout);
        Assert.Contains("[dalradex:init] FATAL agent loop creation failed: ", stderr);
    }

    [Fact]
    public async Task List_skills_lists_the_skills_under_the_given_roots()
    {
        var skill = Directory.CreateDirectory(Path.Combine(_home, "skills", "greet")).FullName;
        File.WriteAllText(Path.Combine(skill, "SKILL.md"), "---\nname: greet\ndescription: Says hello.\n---\nSay hello.\n");
        // This serializes to {"roots":["<home>/skills"]}. The root is the parent folder, and the
        // greet skill is expected to be found in the subfolder holding SKILL.md.
        var request = JsonSerializer.Serialize(new { roots = new[] { Path.Combine(_home, "skills") } });

        var (exit, stdout, stderr) = await Dalradex.RunAsync("--list-skills", request, Dalradex.Environment(_home, null));

        Assert.True(exit == 0, stderr);
        // Assert.Single fails if the front matter yields no skill or more than one.
        var item = Assert.Single(JsonDocument.Parse(stdout).RootElement.GetProperty("skills").EnumerateArray());
        Assert.Equal("greet", item.GetProperty("name").GetString());
        Assert.Equal("Says hello.", item.GetProperty("description").GetString());
    }

    [Fact]
    public async Task Probe_lists_the_endpoints_models_or_names_the_failure()
    {
        await using var host = await FakeHost.StartAsync();
        // The endpoint includes the /v1 path and the key is the fake host's own token, so the
        // probe is expected to return the host's single model id "local".
        var ok = JsonSerializer.Serialize(new { provider = "openai", endpoint = host.Url + "/v1", apiKey = FakeHost.Token });
        var (exit, stdout, _) = await Dalradex.RunAsync("--probe", ok, Dalradex.Environment(_home, null));
        Assert.Equal(0, exit);
        Assert.Equal(["local"], JsonDocument.Parse(stdout).RootElement.GetProperty("modelIds").EnumerateArray().Select(e => e.GetString()));

        // The second probe uses a key other than FakeHost.Token and is expected to report
        // "unauthorized" in errorClass. Its exit code is not checked.
        var wrongKey = JsonSerializer.Serialize(new { provider = "openai", endpoint = host.Url, apiKey = "wrong" });
        (_, stdout, _) = await Dalradex.RunAsync("--probe", wrongKey, Dalradex.Environment(_home, null));
        Assert.Equal("unauthorized", JsonDocument.Parse(stdout).RootElement.GetProperty("errorClass").GetString());
    }

    [Fact]
    public async Task Http_session_runs_a_turn_with_a_file_tool_a_refused_tool_call_and_a_cancelled_one()
    {
        // A listed model whose id holds the requested one's name comes first; the requested one's own window counts.
        await using var host = await FakeHost.StartAsync(("local-mini", 4096), ("local", 32768));
        var folder = Directory.CreateDirectory(Path.Combine(_home, "work")).FullName;
        var file = Path.Combine(folder, "notes.txt");
        File.WriteAllText(file, "keep me");
        var env = Dalradex.Environment(_home, host.Url);
        (env["FILER_CHAT_PROVIDER"], env["FILER_CHAT_MODEL"]) = ("local", "local");
        env["FILER_SESSION_ID"] = "s1";
        // The working path sits under sessions/s1, and the session transcript is expected under
        // sessions/s1/agent at the end of the test.
        env["FILER_WORKING_PATH"] = Directory.CreateDirectory(Path.Combine(_home, "sessions", "s1", "working")).FullName;
        using var agent = Dalradex.Start("--http --session-id s1", env);
        // Reading stderr starts at once so the child's pipe keeps draining while it runs. The
        // result is awaited only after exit.
        var stderr = agent.StandardError.ReadToEndAsync();

        // Ready completes when the child has connected to the host. The 90-second limit covers the
        // child's start.
        await host.Ready.Task.WaitAsync(TimeSpan.FromSeconds(90));
        // The folder is sent as context before the first message, which asks for a listing of that
        // same folder.
        await host.Inbox.Writer.WriteAsync(new ContextUpdateRequest(folder, []));
        await host.Inbox.Writer.WriteAsync(new UserMessageRequest($"call ListDirectory {folder}"));

        // Text or thinking deltas may come before the tool events, so they are skipped here but
        // not between the tool end and the answer.
        var start = Assert.IsType<ToolStartEvent>(NextOtherThanText(host));
        Assert.Equal("ListDirectory", start.Tool);
        var end = Assert.IsType<ToolEndEvent>(NextOtherThanText(host));
        Assert.True(end.Success, end.Output);
        Assert.Equal(start.CallId, end.CallId);
        Assert.Contains("notes.txt", end.Output);
        // Next is used directly, so the answer must be the very next event after the tool's end.
        var answer = Assert.IsType<TextDeltaEvent>(host.Next());
        Assert.StartsWith("Done: ", answer.Content);
        Assert.IsType<TurnEndEvent>(SkipTo<TurnEndEvent>(host));
        // Outcomes holds what the fake host received, and some entry must show that tools were
        // offered to the model.
        Assert.Contains(host.Outcomes, o => o.Contains("\"offered_tools\""));

        // A delete asks the person (the permission rules' default); the person declines, so nothing is deleted.
        await host.Inbox.Writer.WriteAsync(new UserMessageRequest($"call DeleteFile {file}"));
        var ask = SkipTo<HitlRequestEvent>(host);
        Assert.Equal(file, ask.Target);
        // The decline names the same request id that the HITL event carried.
        await host.Inbox.Writer.WriteAsync(new HitlResponseRequest(false, "no", ask.Id));
        var refused = SkipTo<ToolEndEvent>(host);
        Assert.False(refused.Success);
        Assert.NotNull(refused.Refusal);
        SkipTo<TurnEndEvent>(host);
        Assert.True(File.Exists(file));

        // A turn cancelled while its call waits for approval leaves no event of its own in the next turn's stream.
        await host.Inbox.Writer.WriteAsync(new UserMessageRequest($"call DeleteFile {file}"));
        SkipTo<HitlRequestEvent>(host);
        await host.Inbox.Writer.WriteAsync(new CancelRequest());
        SkipTo<TurnEndEvent>(host);
        await host.Inbox.Writer.WriteAsync(new UserMessageRequest("hello"));
        // The next turn must start with its own echo text. Any late tool end or approval event
        // from the cancelled turn would fail the type check.
        Assert.Equal("Echo: hello", Assert.IsType<TextDeltaEvent>(host.Next()).Content);

        await host.Inbox.Writer.WriteAsync(new ShutdownRequest());
        // The 30-second token makes a child that never exits fail the test instead of stalling the
        // run.
        await agent.WaitForExitAsync(new CancellationTokenSource(TimeSpan.FromSeconds(30)).Token);
        Assert.True(agent.ExitCode == 0, await stderr);
        // The model "local-mini" is listed first with 4096, but the expected window is 32768,
        // which belongs to "local" itself.
        Assert.Contains("[dalradex:context] window=32768 source=host", await stderr);
        Assert.Contains("DeleteFile", File.ReadAllText(Path.Combine(_home, "sessions", "s1", "agent", "sessions", "s1.jsonl")));
    }

    /// <summary>
    /// Returns the first event that is neither a text nor a thinking delta, and drops the deltas
    /// before it.
    /// </summary>
    private static ServerEvent NextOtherThanText(FakeHost host)
    {
        while (true)
        {
            var e = host.Next();
            if (e is not (TextDeltaEvent or ThinkingDeltaEvent))
                return e;
        }
    }

    /// <summary>
    /// Events before the first one of type T are dropped and are no longer visible to later reads.
    /// </summary>
    private static T SkipTo<T>(FakeHost host) where T : ServerEvent
    {
        while (true)
        {
            if (host.Next() is T found)
                return found;
        }
    }
}
