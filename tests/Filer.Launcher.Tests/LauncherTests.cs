using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Pipes;
using System.Text.Json;
using Filer.Launcher.Models;
using Filer.Launcher.Services;
using Microsoft.Extensions.Logging.Abstractions;

namespace Filer.Launcher.Tests;

/// <summary>The launcher program on this platform, its pipe server and its host supervision.</summary>
public sealed class LauncherTests : IDisposable
{
    /// <summary>
    /// A fresh home for each test, removed in Dispose.
    /// </summary>
    private readonly string _home = Directory.CreateTempSubdirectory("filer-launcher-").FullName;

    public void Dispose() => Directory.Delete(_home, recursive: true);

    private string Components => Path.Combine(_home, "components");

    /// <summary>
    /// Short intervals keep tests quick: health checks every 200 ms with no grace, 50 ms between
    /// restarts and between startup polls, and a 15 s startup limit; only the restart cap varies
    /// between tests.
    /// </summary>
    private ProcessSupervisor Supervisor(int maxRestartAttempts = 2) => new(
        NullLogger<ProcessSupervisor>.Instance, Components, Path.Combine(_home, "logs"),
        healthCheckIntervalMs: 200, healthCheckTimeoutMs: 2000, healthCheckGraceMs: 0,
        maxRestartAttempts: maxRestartAttempts, restartDelayMs: 50, startupPollIntervalMs: 50,
        startupMaxWaitMs: 15000, stableHealthThreshold: 1000, corePurgeDelayMs: 0, corePurgeMaxWaitMs: 5000,
        corePurgePollIntervalMs: 50, new LauncherEventSink(NullLogger.Instance, _home),
        healthCheckFailureThreshold: 3, steadyRunMs: 900_000);

    [Fact]
    public async Task On_this_platform_the_launcher_says_it_has_no_start_up_flow_and_exits_2()
    {
        // When the test runs under the dotnet host its path is reused; otherwise dotnet is
        // resolved from PATH.
        var dotnet = Path.GetFileNameWithoutExtension(Environment.ProcessPath) == "dotnet" ? Environment.ProcessPath! : "dotnet";
        var start = new ProcessStartInfo(dotnet) { RedirectStandardError = true, RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Filer.Launcher.dll"));
        using var launcher = Process.Start(start)!;
        var stderr = await launcher.StandardError.ReadToEndAsync();
        await launcher.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(60));

        // Here the launcher prints that it has no start-up flow and exits with code 2.
        Assert.Equal(2, launcher.ExitCode);
        Assert.Contains("no start-up flow for this platform", stderr);
    }

    [Fact]
    public void Settings_are_the_payload_with_the_user_file_on_top_and_an_unreadable_user_file_is_left_out()
    {
        // The payload appsettings.json sets both keys; the user file overrides only
        // MaxRestartAttempts.
        var payload = Directory.CreateDirectory(Path.Combine(_home, "payload")).FullName;
        File.WriteAllText(Path.Combine(payload, "appsettings.json"), """{"Launcher":{"PipeName":"p","MaxRestartAttempts":"3"}}""");
        var userFile = LauncherConfiguration.UserFilePath(_home);
        File.WriteAllText(userFile, """{"Launcher":{"MaxRestartAttempts":"5"}}""");

        // PayloadDirectory accepts the path with a trailing slash; the result keeps the payload
        // PipeName and takes 5 from the user file, with no warning.
        var built = LauncherConfiguration.Build(LauncherConfiguration.PayloadDirectory(payload + "/"), _home);
        Assert.Equal(("p", "5", true, null), (built.Launcher["PipeName"], built.Launcher["MaxRestartAttempts"],
            built.UserFilePresent, built.UserFileWarning));

        // A user file that is not valid JSON is left out, so the payload value 3 returns, and the
        // warning names the file.
        File.WriteAllText(userFile, "{ not json");
        built = LauncherConfiguration.Build(payload, _home);
        Assert.Equal("3", built.Launcher["MaxRestartAttempts"]);
        Assert.Contains(userFile, built.UserFileWarning);
    }

    [Fact]
    public async Task The_pipe_answers_status_versions_ui_ready_unknown_and_bad_lines_and_pushes_events()
    {
        // A state file with a recorded rollback, so status can report it and ui-ready can clear
        // it.
        ComponentState.Write(Path.Combine(_home, "components.json"), new ComponentState
        {
            Launcher = new ComponentVersion { Version = "1.4.0" },
            Ui = new ComponentVersion { Version = "1.3.0" },
            Host = new ComponentVersion { Version = "1.3.1" },
            Ai = new ComponentVersion { Version = "1.0.0" },
            LastRollback = new RollbackRecord
            {
                From = new VersionSet { Ui = "1.4.0", Host = "1.3.1", Ai = "1.0.0" },
                To = new VersionSet { Ui = "1.3.0", Host = "1.3.1", Ai = "1.0.0" },
                Reason = "ui-start-failed",
            },
        });
        // The update manager reads and writes the same components.json the versions handler reads.
        var updates = new UpdateManager(new ComponentDownloader(), NullLogger<UpdateManager>.Instance, Components,
            Path.Combine(_home, "rollback"), Path.Combine(_home, "components.json"), "http://127.0.0.1:9/latest-v2.json",
            UpdateSignatures.NotChecked(NullLogger.Instance));
        var probation = new ProbationCoordinator(updates, NullLogger.Instance);
        using var supervisor = Supervisor();

        // The handlers as the launcher registers them.
        var pipeName = "filer-test-" + Guid.NewGuid().ToString("N")[..8];
        // A random pipe name keeps parallel tests apart.
        var server = new PipeServer(pipeName, NullLogger<PipeServer>.Instance);
        // The supervisor's reply gains the last rollback from the state file, or null when none is
        // recorded.
        server.RegisterHandler("status", req =>
        {
            var reply = supervisor.StatusReply(req);
            reply.RolledBack = updates.ReadState().LastRollback is { } last ? RollbackInfo.FromRecord(last) : null;
            return Task.FromResult(reply);
        });
        server.RegisterHandler("versions", req =>
        {
            var state = ComponentState.Read(Path.Combine(_home, "components.json"));
            return Task.FromResult(new PipeResponse
            {
                Id = req.Id, Ok = true, Ui = state.Ui.Version, Host = state.Host.Version, Ai = state.Ai.Version,
                Launcher = state.Launcher.Version,
            });
        });
        // Probation is asked about the current UI generation together with whether the host is
        // running; the reply carries verified only when that returns true.
        server.RegisterHandler("ui-ready", req =>
        {
            var verified = probation.OnUiReady(probation.UiGeneration, supervisor.Status == ProcessSupervisor.HostState.Running);
            return Task.FromResult(new PipeResponse { Id = req.Id, Ok = true, Status = verified ? "verified" : null });
        });
        // A throwing handler shows how the server answers when a handler fails.
        server.RegisterHandler("fails", _ => throw new InvalidOperationException("boom"));
        await server.StartAsync(CancellationToken.None);

        using var client = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.CurrentUserOnly);
        await client.ConnectAsync(5000);
        // AutoFlush sends each request line at once, and leaveOpen lets the writer and reader
        // share the one pipe.
        using var writer = new StreamWriter(client, leaveOpen: true) { AutoFlush = true };
        using var reader = new StreamReader(client, leaveOpen: true);
        // Sends one request line and parses the next line read as its reply, failing after 10 s.
        async Task<JsonElement> Ask(string line)
        {
            await writer.WriteLineAsync(line);
            var answer = await reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(10));
            return JsonDocument.Parse(answer!).RootElement;
        }

        // With no host started, status says stopped and leaves hostUrl out of the JSON, while the
        // rollback's from set and reason come through.
        var status = await Ask("""{"id":1,"cmd":"status"}""");
        Assert.Equal(1, status.GetProperty("id").GetInt32());
        Assert.True(status.GetProperty("ok").GetBoolean());
        Assert.Equal("stopped", status.GetProperty("host").GetString());
        Assert.False(status.TryGetProperty("hostUrl", out _));
        Assert.Equal("1.4.0", status.GetProperty("rolledBack").GetProperty("from").GetProperty("ui").GetString());
        Assert.Equal("ui-start-failed", status.GetProperty("rolledBack").GetProperty("reason").GetString());

        // The id comes back with its own JSON type, a string here, just as numeric ids come back
        // as numbers.
        var versions = await Ask("""{"id":"v","cmd":"versions"}""");
        Assert.Equal("v", versions.GetProperty("id").GetString());
        Assert.Equal(("1.3.0", "1.3.1", "1.0.0", "1.4.0"), (versions.GetProperty("ui").GetString(),
            versions.GetProperty("host").GetString(), versions.GetProperty("ai").GetString(),
            versions.GetProperty("launcher").GetString()));

        // Nothing on probation: the ready UI clears the last-rollback flag, which is what it verifies.
        var ready = await Ask("""{"id":3,"cmd":"ui-ready"}""");
        Assert.True(ready.GetProperty("ok").GetBoolean());
        Assert.Equal("verified", ready.GetProperty("status").GetString());
        // Verifying removed LastRollback from the state file.
        Assert.Null(updates.ReadState().LastRollback);

        // Failures are replies with ok false and a status: unknown_command for an unregistered
        // command, internal_error when a handler throws, and invalid_json with a null id for a
        // line that is not JSON.
        var unknown = await Ask("""{"id":4,"cmd":"make-coffee"}""");
        Assert.Equal((4, false, "unknown_command"), (unknown.GetProperty("id").GetInt32(),
            unknown.GetProperty("ok").GetBoolean(), unknown.GetProperty("status").GetString()));
        Assert.Equal("internal_error", (await Ask("""{"id":5,"cmd":"fails"}""")).GetProperty("status").GetString());
        var bad = await Ask("not json");
        Assert.Equal(JsonValueKind.Null, bad.GetProperty("id").ValueKind);
        Assert.Equal("invalid_json", bad.GetProperty("status").GetString());

        // A broadcast reaches the connected client as its own line, and a property left null, such
        // as reason, is left out.
        await server.BroadcastEventAsync(new PipeEvent { Event = "host:status", Status = "running", Url = "http://127.0.0.1:5" });
        var pushed = JsonDocument.Parse((await reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(10)))!).RootElement;
        Assert.Equal("host:status", pushed.GetProperty("event").GetString());
        Assert.Equal("http://127.0.0.1:5", pushed.GetProperty("url").GetString());
        Assert.False(pushed.TryGetProperty("reason", out _));

        await server.StopAsync(CancellationToken.None);
    }

    /// <summary>
    /// A stand-in host at components/host/filer-host: it records each start, exits at once while
    /// a "broken" file lies beside it, and otherwise prints the ready line and answers
    /// GET /health, GET /exit (it dies) and POST /shutdown (it stops).
    /// </summary>
    private string FakeHost()
    {
        // The host lives in components/host under the test home.
        var dir = Path.Combine(Components, "host");
        Directory.CreateDirectory(dir);
        // The server binds port 0 so the system picks a free port, then prints the ready line with
        // the port, the URL percent-encoded and a token built from its pid, so each start has a
        // different token.
        File.WriteAllText(Path.Combine(dir, "host.py"), """
            import http.server, os, urllib.parse
            class Host(http.server.BaseHTTPRequestHandler):
                def answer(self):
                    self.send_response(200)
                    self.send_header("Content-Length", "2")
                    self.end_headers()
                    self.wfile.write(b"ok")
                    self.wfile.flush()
                def do_GET(self):
                    self.answer()
                    if self.path == "/exit":
                        os._exit(3)
                def do_POST(self):
                    self.answer()
                    os._exit(0)
                def log_message(self, *args):
                    pass
            server = http.server.HTTPServer(("127.0.0.1", 0), Host)
            port = server.server_address[1]
            url = urllib.parse.quote(f"http://127.0.0.1:{port}", safe="")
            print(f"FILER_HOST_READY port={port} url={url} token=t{os.getpid()}", flush=True)
            server.serve_forever()
            """);
        var exe = Path.Combine(dir, "filer-host");
        // The wrapper appends a line to starts on each launch, which the tests count, and exec
        // replaces the shell with python so the supervised pid is the server's; carriage returns
        // are stripped so the script runs even from a source with CRLF line endings.
        File.WriteAllText(exe, """
            #!/bin/sh
            here="$(dirname "$0")"
            echo start >> "$here/starts"
            [ -f "$here/broken" ] && exit 3
            exec python3 "$here/host.py"
            """.Replace("\r", ""));
        // The wrapper must be executable to be started directly.
        File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return dir;
    }

    [Fact]
    public async Task The_host_is_started_from_its_ready_line_checked_on_health_and_restarted_when_it_dies()
    {
        var dir = FakeHost();
        using var supervisor = Supervisor();
        // Status changes are queued with their reason so the crash and restart transitions can be
        // checked afterward.
        var statuses = new ConcurrentQueue<(ProcessSupervisor.HostState, string?)>();
        supervisor.OnHostStatusChanged += (state, reason) => statuses.Enqueue((state, reason));

        // StartHostAsync returns once the ready line is parsed, so URL, port and token are already
        // set.
        await supervisor.StartHostAsync(CancellationToken.None);

        Assert.Equal(ProcessSupervisor.HostState.Running, supervisor.Status);
        Assert.Equal($"http://127.0.0.1:{supervisor.HostPort}", supervisor.HostUrl);
        Assert.StartsWith("t", supervisor.HostToken);
        using var http = new HttpClient();
        Assert.Equal("ok", await http.GetStringAsync(supervisor.HostUrl + "/health"));

        // GET /exit makes the host exit with code 3; the request may fail if the socket closes
        // first, which is ignored.
        try { await http.GetAsync(supervisor.HostUrl + "/exit"); }
        catch (HttpRequestException) { }
        // A second line in starts together with the Running state shows the host was restarted,
        // and both the Crashed and Restarting changes carry the reason crash.
        await Until(() => File.ReadAllLines(Path.Combine(dir, "starts")).Length == 2
            && supervisor.Status == ProcessSupervisor.HostState.Running);
        Assert.Contains((ProcessSupervisor.HostState.Crashed, "crash"), statuses);
        Assert.Contains((ProcessSupervisor.HostState.Restarting, "crash"), statuses);
        // HostUrl now names the new process and its own port.
        Assert.Equal("ok", await http.GetStringAsync(supervisor.HostUrl + "/health"));

        // Stopping clears the URL.
        await supervisor.StopHostAsync();
        Assert.Equal(ProcessSupervisor.HostState.Stopped, supervisor.Status);
        Assert.Null(supervisor.HostUrl);
    }

    [Fact]
    public async Task The_pipe_status_and_host_status_carry_the_current_host_token_across_a_restart()
    {
        FakeHost();
        using var supervisor = Supervisor();
        var pipeName = "filer-test-" + Guid.NewGuid().ToString("N")[..8];
        var server = new PipeServer(pipeName, NullLogger<PipeServer>.Instance);
        server.RegisterHandler("status", req => Task.FromResult(supervisor.StatusReply(req)));
        // Each status change is broadcast without waiting for the send to finish.
        supervisor.OnHostStatusChanged += (state, reason) => _ = server.BroadcastEventAsync(supervisor.StatusEvent(state, reason));
        await server.StartAsync(CancellationToken.None);
        using var client = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.CurrentUserOnly);
        await client.ConnectAsync(5000);
        using var writer = new StreamWriter(client, leaveOpen: true) { AutoFlush = true };
        using var reader = new StreamReader(client, leaveOpen: true);
        // Reads lines until one matches, skipping events or replies that do not; each read gives
        // up after 30 s.
        async Task<JsonElement> Next(Func<JsonElement, bool> match)
        {
            while (true)
            {
                var line = JsonDocument.Parse((await reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(30)))!).RootElement;
                if (match(line)) return line;
            }
        }
        // The status reply is the line with an id; the token is null when hostToken is missing.
        async Task<string?> StatusToken()
        {
            await writer.WriteLineAsync("""{"id":1,"cmd":"status"}""");
            var reply = await Next(l => l.TryGetProperty("id", out _));
            return reply.TryGetProperty("hostToken", out var token) ? token.GetString() : null;
        }
        // The running event carries the token of the host that just started.
        Task<JsonElement> Running() => Next(l => l.TryGetProperty("event", out _) && l.GetProperty("status").GetString() == "running");

        // Before any start, the status reply has no token.
        Assert.Null(await StatusToken());
        await supervisor.StartHostAsync(CancellationToken.None);
        var first = (await Running()).GetProperty("token").GetString();
        Assert.StartsWith("t", first);
        Assert.Equal(first, await StatusToken());

        // A restart runs a new process with a new pid-based token, and the status reply follows
        // it.
        await supervisor.RestartHostAsync(new ProcessSupervisor.StopReason("test", 0), CancellationToken.None);
        var second = (await Running()).GetProperty("token").GetString();
        Assert.NotEqual(first, second);
        Assert.Equal(second, await StatusToken());

        await supervisor.StopHostAsync();
        await server.StopAsync(CancellationToken.None);
    }

    [Fact]
    public async Task A_host_that_keeps_failing_is_given_up_after_the_configured_restarts()
    {
        var dir = FakeHost();
        // The broken marker makes each launch exit with code 3 at once.
        File.WriteAllText(Path.Combine(dir, "broken"), "");
        using var supervisor = Supervisor(maxRestartAttempts: 2);
        var gaveUp = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        supervisor.OnHostGaveUp += reason => gaveUp.TrySetResult(reason);

        await supervisor.StartHostAsync(CancellationToken.None);

        // With two restarts allowed the host is launched three times in all before the supervisor
        // gives up with the reason crash and stays Crashed.
        Assert.Equal("crash", await gaveUp.Task.WaitAsync(TimeSpan.FromSeconds(30)));
        Assert.Equal(3, File.ReadAllLines(Path.Combine(dir, "starts")).Length);
        Assert.Equal(ProcessSupervisor.HostState.Crashed, supervisor.Status);
    }

    /// <summary>
    /// Polls every 50 ms and fails the test after 30 s.
    /// </summary>
    private static async Task Until(Func<bool> condition)
    {
        var waited = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(waited.Elapsed < TimeSpan.FromSeconds(30), "timed out");
            await Task.Delay(50);
        }
    }
}
