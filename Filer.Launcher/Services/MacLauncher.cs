using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using DesktopHost.Logging;
using Filer.Launcher.Models;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Filer.Launcher.Services;

/// <summary>
/// The Mac launcher — read <c>app/docs/filerlauncher-detail-design.md</c>.
///
/// It runs from inside the application bundle
/// (<c>Contents/Library/LoginItems/FilerLauncher.app</c>), so it:
///
/// <list type="bullet">
///   <item>never spawns AppleScript / osascript (no <c>do shell script</c>,
///     no <c>quit</c> AppleEvent, no chmod/xattr);</item>
///   <item>stops the host gracefully through the supervisor and only kills
///     it on timeout;</item>
///   <item>runs the host that ships in the bundle;</item>
///   <item>applies an update by staging and verifying a new bundle and
///     swapping the bundle itself, then keeps the new bundle on
///     trial until its host has run steadily, rolling back otherwise.</item>
/// </list>
///
/// The pipe handlers themselves (<c>status</c>, <c>restart-host</c>,
/// <c>shutdown</c>) are the shared fragment: <see cref="ProcessSupervisor"/>,
/// the Contract v2 messages and the <c>host:status</c>/<c>shutting-down</c>
/// events are unchanged.
/// </summary>
public static class MacLauncher
{
    /// <summary>Discovery-file name under <c>$FILER_HOME/run/</c> — this PR's
    /// implementation choice for discovery; the host reads the same path
    /// (<see cref="Services.HostDiscovery.DiscoverLauncherPipe"/>).</summary>
    public const string DiscoveryFileName = "launcher.json";

    /// <summary>The bundle verifier used to verify a staged update before
    /// anything is swapped. Defaults to <see cref="MacBundleVerifier"/>; tests
    /// replace it with a stub.</summary>
    public static IBundleVerifier? BundleVerifier { get; set; }

    /// <summary>Where the launcher writes its discovery document for a
    /// sandboxed host to find it (<c>~/.filer/run/launcher.json</c>).</summary>
    public static string DiscoveryPath(string filerDir) =>
        Path.Combine(filerDir, "run", DiscoveryFileName);

    /// <summary>The CoreFX UNIX-socket file for a <see cref="NamedPipeServerStream"/>
    /// name: <c>&lt;TMPDIR&gt;CoreFxPipe_&lt;name&gt;</c>.</summary>
    public static string PipeSocketPath(string pipeName) =>
        Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + pipeName);

    /// <summary>The discovery document: the launcher's pid, the pipe's
    /// socket file and its own version. It carries no secret.</summary>
    public static string DiscoveryJson(int pid, string pipeSocket, string version)
    {
        using var stream = new MemoryStream();
        // The writer is disposed, and so flushed, at the end of its own block. The stream is read
        // only after that; otherwise the document could come back empty or cut short.
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteNumber("pid", pid);
            writer.WriteString("pipe", pipeSocket);
            writer.WriteString("version", version);
            writer.WriteEndObject();
        }
        return System.Text.Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>
    /// Returns the process exit code. It is 2 when started outside a bundle and 0 otherwise,
    /// including when another instance already holds the mutex.
    /// </summary>
    public static async Task<int> RunAsync(string[] args)
    {
        // Where the launcher sits: directly under Contents/Library/LoginItems/.
        var layout = BundleLayout.FromLauncherDirectory(AppContext.BaseDirectory);
        // Nothing is created before this check: no ~/.filer directories, no mutex and no pipe.
        if (layout is null)
        {
            await Console.Error.WriteLineAsync(
                "Filer.Launcher: this program runs from inside the Filer application bundle "
                + "(Contents/Library/LoginItems/FilerLauncher.app); it was started outside one. Nothing was started.");
            return 2;
        }

        var filerDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".filer");
        var logDir = Path.Combine(filerDir, "logs");
        Directory.CreateDirectory(logDir);

        // In-bundle payload, then the user's own ~/.filer config on top.
        var built = LauncherConfiguration.Build(
            LauncherConfiguration.PayloadDirectory(AppContext.BaseDirectory), filerDir);
        var opts = built.Launcher;
        var pipeName = opts["PipeName"] ?? "filer-launcher";
        var mutexName = opts["MutexName"] ?? "Global\\Filer.Launcher.SingleInstance";

        using var loggerFactory = LoggerFactory.Create(builder =>
        {
            builder.AddConsole();
            builder.AddRollingFile(logDir, "launcher");
            builder.SetMinimumLevel(LogLevel.Information);
        });
        var logger = loggerFactory.CreateLogger("Launcher");
        // The configuration is built before any logger exists, so its warning can only be logged
        // here.
        if (built.UserFileWarning is { } userFileWarning)
            logger.LogWarning("{Warning}", userFileWarning);

        var launch = LaunchArgs.Parse(args);

        // ---- Single-instance mutex ---------------------------------------
        using var mutex = new Mutex(initiallyOwned: true, mutexName, out var createdNew);
        // The mutex was requested already owned, so createdNew false means another process holds
        // it. This one only forwards activate and exits.
        if (!createdNew)
        {
            logger.LogInformation(
                "Another instance is running{Hidden}",
                launch.Hidden ? "; started hidden, nothing to bring up" : ", sending activate");
            if (!launch.Hidden)
                await SendActivateAsync(pipeName, logger);
            return 0;
        }

        logger.LogInformation(
            "Filer.Launcher starting inside {Bundle} (version {Version})", layout.AppRoot, layout.Version);

        var downloader = new ComponentDownloader(logger: loggerFactory.CreateLogger<ComponentDownloader>());
        var manifestUrl = opts["ManifestUrl"] ?? Models.UpdateManifest.DefaultUrl;
        // A Mac launcher update ships inside a new
        // bundle, so a swap that went wrong is caught here. The latest failed
        // version is quarantined so the launcher does not re-stage and re-swap it
        // on every start while it waits for the next release.
        var probation = new MacUpdateProbation(Path.Combine(filerDir, "run"));
        // A verifier set on BundleVerifier wins; otherwise one rooted at this bundle is used.
        var verifier = BundleVerifier
            ?? new MacBundleVerifier(layout.AppRoot, loggerFactory.CreateLogger<MacBundleVerifier>());
        // The failed version is passed as a callback, so the updater reads the quarantined version
        // each time it asks. That includes a rollback recorded later in this run.
        var updater = new MacBundleUpdater(
            layout, downloader, manifestUrl, verifier,
            loggerFactory.CreateLogger<MacBundleUpdater>(),
            () => probation.FailedVersion());

        // A swap that stopped half way leaves the bundle absent — put the
        // previous bundle back before anything else happens.
        if (updater.RecoverIfInterrupted())
            logger.LogWarning("An interrupted bundle swap was recovered: the previous bundle is back");

        // Is this bundle on trial after a swap? A trial with no previous bundle
        // to return to is over.
        var trial = probation.Current();
        // Without a previous bundle there is nothing to roll back to. The trial record is dropped
        // and the host starts as on a normal launch.
        if (trial is not null && !updater.HasPrevious)
        {
            probation.End();
            trial = null;
        }
        var onTrial = trial is not null;
        // Count parses whole seconds here. The default gives a 120-second wait after the host is
        // running before the trial is accepted.
        var steady = TimeSpan.FromSeconds(
            Count(opts["ProbationSteadySeconds"], fallback: 120));
        if (onTrial)
            logger.LogInformation(
                "This bundle ({To}) is on trial after replacing {From}", trial.To, trial.From);

        var telemetry = new LauncherEventSink(logger, filerDir);
        telemetry.LogEvent("launcher_start");

        // Keys ending in Seconds go through Seconds and arrive in milliseconds, e.g.
        // HealthCheckIntervalSeconds = 30 gives 30000. Keys ending in Ms go through Count
        // unchanged. An absent or non-integer key gets its fallback.
        var supervisor = new ProcessSupervisor(
            loggerFactory.CreateLogger<ProcessSupervisor>(),
            // The components root is the directory that holds the host's own
            // directory.
            componentsRoot: Path.GetDirectoryName(layout.HostDirectory)!,
            logDir: logDir,
            healthCheckIntervalMs: Seconds(opts["HealthCheckIntervalSeconds"], fallback: 30),
            healthCheckTimeoutMs: Seconds(opts["HealthCheckTimeoutSeconds"], fallback: 5),
            healthCheckGraceMs: Seconds(opts["HealthCheckGraceSeconds"], fallback: 60),
            maxRestartAttempts: Count(opts["MaxRestartAttempts"], fallback: 3),
            restartDelayMs: Count(opts["RestartDelayMs"], fallback: 2000),
            startupPollIntervalMs: Count(opts["StartupPollIntervalMs"], fallback: 1000),
            startupMaxWaitMs: Seconds(opts["StartupMaxWaitSeconds"], fallback: 30),
            stableHealthThreshold: Count(opts["StableHealthThreshold"], fallback: 10),
            corePurgeDelayMs: 3000,
            corePurgeMaxWaitMs: 20000,
            corePurgePollIntervalMs: 500,
            telemetry: telemetry,
            healthCheckFailureThreshold: Count(opts["HealthCheckFailureThreshold"], fallback: 3),
            steadyRunMs: 900_000)
        {
            // The bundle's own host.
            HostExecutablePath = layout.HostExecutable,
            PluginRuntimeOverride = layout.PluginRuntime(File.Exists),
        };

        // Every handler below is registered before StartAsync, as PipeServer requires.
        var pipeServer = new PipeServer(pipeName, loggerFactory.CreateLogger<PipeServer>());

        // ---- Shutdown wiring ---------------------------------------------
        using var shutdownCts = new CancellationTokenSource();
        // SIGTERM is the termination signal the launcher actually receives;
        // SIGINT is the interactive one. SIGKILL cannot be handled by anything.
        using var sigterm = PosixSignalRegistration.Create(
            PosixSignal.SIGTERM, ctx => { ctx.Cancel = true; shutdownCts.Cancel(); });
        // Setting Cancel suppresses the default termination, so either signal runs the normal
        // shutdown below: host stopped, pipe closed, discovery file removed.
        using var sigint = PosixSignalRegistration.Create(
            PosixSignal.SIGINT, ctx => { ctx.Cancel = true; shutdownCts.Cancel(); });

        // ---- Pipe request handlers ---------------------------------------
        var hostGate = new SemaphoreSlim(1, 1);
        pipeServer.RegisterHandler("status", req => Task.FromResult(supervisor.StatusReply(req)));

        // The reply is sent at once as accepted. The restart runs in the background, and a failure
        // only reaches the log through the continuation.
        pipeServer.RegisterHandler("restart-host", req =>
        {
            RestartHostAsync().ContinueWith(t =>
                logger.LogWarning(t.Exception?.GetBaseException(),
                    "restart-host request faulted"),
                TaskContinuationOptions.OnlyOnFaulted);
            return Task.FromResult(new PipeResponse { Id = req.Id, Ok = true, Status = "accepted" });
        });

        // Restarts are serialised through hostGate, and shutdown takes the same gate before
        // stopping the host, so a stop never overlaps a restart. A restart still waiting when
        // shutdown begins is dropped.
        async Task RestartHostAsync()
        {
            try { await hostGate.WaitAsync(shutdownCts.Token); }
            catch (OperationCanceledException) { return; }
            try
            {
                // Shutdown may have started while this was waiting for the gate.
                if (!shutdownCts.IsCancellationRequested)
                    await supervisor.RestartHostAsync(
                        new ProcessSupervisor.StopReason("window_request", 0), shutdownCts.Token);
            }
            catch (OperationCanceledException) { }
            finally { hostGate.Release(); }
        }

        pipeServer.RegisterHandler("activate", async req =>
        {
            // Host is up and the single-instance mutex is held: forward the
            // activate signal to the UI. There is no launcher-owned browser to
            // foreground — the host serves one and the UI shell owns it.
            await pipeServer.BroadcastEventAsync(new PipeEvent { Event = "activate" });
            return new PipeResponse { Id = req.Id, Ok = true };
        });

        pipeServer.RegisterHandler("ui-ready", req =>
            Task.FromResult(new PipeResponse { Id = req.Id, Ok = true }));

        // The UI process calls this immediately before
        // exiting (DesktopHost.DesktopHostApp.OnExit). On a Mac the launcher is
        // not supervising the shell's window, so a close here means the whole
        // desktop app is going away; it does not relaunch the shell.
        pipeServer.RegisterHandler("ui-closing", async req =>
        {
            logger.LogInformation(
                "UI closing ({Reason}) — initiating launcher shutdown", req.Reason ?? "unknown");
            supervisor.OnUiClosing();
            // The event is queued before cancellation, while the sessions are still open.
            await pipeServer.BroadcastEventAsync(new PipeEvent { Event = "shutting-down" });
            shutdownCts.Cancel();
            return new PipeResponse { Id = req.Id, Ok = true };
        });

        // Same shutdown path, but without the UI having
        // counted itself closing first; the UI treats the launcher pipe closing as
        // expected.
        pipeServer.RegisterHandler("shutdown", async req =>
        {
            logger.LogInformation("Shutdown requested via pipe");
            await pipeServer.BroadcastEventAsync(new PipeEvent { Event = "shutting-down" });
            shutdownCts.Cancel();
            return new PipeResponse { Id = req.Id, Ok = true };
        });

        // ---- Version / update surface ----
        //
        // The whole bundle is the unit of update, so every component reports the
        // bundle's version and an update is offered as "app".
        pipeServer.RegisterHandler("versions", req => Task.FromResult(new PipeResponse
        {
            Id = req.Id,
            Ok = true,
            Ui = layout.Version,
            Host = layout.Version,
            Ai = layout.Version,
            Launcher = layout.Version,
        }));

        // Only manifest and network failures become check_failed. Any other exception leaves the
        // handler, and the session answers internal_error. TaskCanceledException also covers
        // cancellation by shutdown.
        pipeServer.RegisterHandler("check-updates", async req =>
        {
            MacUpdateOffer? offer;
            try
            {
                offer = await updater.CheckAsync(shutdownCts.Token);
            }
            catch (Exception ex) when (ex is HttpRequestException
                or TaskCanceledException or System.Text.Json.JsonException
                or InvalidOperationException)
            {
                logger.LogWarning(ex, "The update manifest could not be read");
                return new PipeResponse { Id = req.Id, Ok = false, Status = "check_failed" };
            }
            return new PipeResponse
            {
                Id = req.Id,
                Ok = true,
                Available = offer is null
                    ? []
                    : [new UpdateInfo { Component = "app", From = layout.Version, To = offer.Version }],
                Compatible = true,
                // The launcher's own version, in every
                // launcher-emitted response that carries availability.
                Launcher = layout.Version,
            };
        });

        // 0 idle / 1 staging, so a second apply is refused rather than racing the
        // first.
        var staging = 0;
        // The reply is accepted before anything is downloaded. The outcome reaches clients as an
        // update:completed or update:failed event.
        pipeServer.RegisterHandler("apply-updates", async req =>
        {
            // This claims the flag by moving it from 0 to 1, or refuses. Every path out must put
            // it back to 0: the two early returns below and the finally of the staging task.
            if (Interlocked.CompareExchange(ref staging, 1, 0) != 0)
                return new PipeResponse { Id = req.Id, Ok = false, Status = "update_in_progress" };
            MacUpdateOffer? offer;
            try
            {
                offer = await updater.CheckAsync(shutdownCts.Token);
            }
            catch (Exception ex) when (ex is HttpRequestException
                or TaskCanceledException or System.Text.Json.JsonException
                or InvalidOperationException)
            {
                Interlocked.Exchange(ref staging, 0);
                logger.LogWarning(ex, "The update manifest could not be read");
                return new PipeResponse { Id = req.Id, Ok = false, Status = "check_failed" };
            }
            if (offer is null)
            {
                Interlocked.Exchange(ref staging, 0);
                return new PipeResponse { Id = req.Id, Ok = false, Status = "nothing_to_apply" };
            }

            // Staging outlives this request. Cancellation by shutdown broadcasts no failure but
            // still clears the flag.
            _ = Task.Run(async () =>
            {
                try
                {
                    var outcome = await updater.StageAsync(offer, shutdownCts.Token);
                    await pipeServer.BroadcastEventAsync(outcome.Applied
                        ? new PipeEvent { Event = "update:completed", Applied = ["app"] }
                        : new PipeEvent { Event = "update:failed", Error = outcome.Detail ?? outcome.Status, Reason = outcome.Status });
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    logger.LogError(ex, "Staging the update failed");
                    await pipeServer.BroadcastEventAsync(
                        new PipeEvent { Event = "update:failed", Error = ex.Message });
                }
                finally { Interlocked.Exchange(ref staging, 0); }
            });
            return new PipeResponse { Id = req.Id, Ok = true, Status = "accepted" };
        });

        // apply-updates only stages the new bundle. restart-all swaps a staged
        // bundle in, relaunches it and stops this launcher.
        pipeServer.RegisterHandler("restart-all", async req =>
        {
            // With nothing staged, this behaves like restart-host.
            if (!updater.HasStaged)
            {
                // Nothing staged: restart the host only.
                _ = RestartHostAsync();
                return new PipeResponse { Id = req.Id, Ok = true, Status = "accepted" };
            }

            var stagedVersion = BundleLayout.ReadVersion(
                Path.Combine(updater.StagedBundle, "Contents", "Info.plist"));
            var swapped = updater.SwapStaged();
            // A failed swap writes no trial record and leaves this launcher running.
            if (!swapped.Applied)
                return new PipeResponse { Id = req.Id, Ok = false, Status = swapped.Status };

            // Arm the on-trial period BEFORE the bundle is relaunched, so the new
            // process can never come up without it underway (its startup check
            // reads what is written here).
            probation.Begin(from: layout.Version, to: stagedVersion);
            logger.LogInformation(
                "The new bundle is in place; opening it and stopping this launcher");
            // The relaunch is scheduled before shutdown is cancelled, because once the wait in
            // RunAsync ends this process goes on to exit.
            MacBundleUpdater.ScheduleRelaunch(layout.AppRoot);
            await pipeServer.BroadcastEventAsync(new PipeEvent { Event = "update:ui-restart" });
            shutdownCts.Cancel();
            return new PipeResponse { Id = req.Id, Ok = true, Status = "applied" };
        });

        // Once the new bundle's host has run steadily, the trial is over and the
        // previous bundle is no longer needed.
        async Task AcceptAfterSteadyRunAsync()
        {
            // If shutdown cancels the wait, the trial stays recorded and the next start reads it
            // again.
            try { await Task.Delay(steady, shutdownCts.Token); }
            catch (OperationCanceledException) { return; }
            // Both are checked after the wait, because the host may have stopped, or a rollback or
            // an earlier waiter may have cleared onTrial. A waiter that runs after the one that
            // accepts finds onTrial false and returns.
            if (!onTrial || supervisor.Status != ProcessSupervisor.HostState.Running)
                return;
            onTrial = false;
            updater.DiscardPrevious();
            probation.End();
            logger.LogInformation(
                "The new bundle's host has run steadily: the previous bundle is discarded");
            telemetry.LogEvent("mac_update_confirmed");
        }

        supervisor.OnHostStatusChanged += (status, reason) =>
        {
            // The broadcast is not awaited, so the status change is not held up by the pipe.
            _ = pipeServer.BroadcastEventAsync(supervisor.StatusEvent(status, reason));
            if (status == ProcessSupervisor.HostState.Running)
                telemetry.LogEvent("host_ready", new Dictionary<string, string>
                {
                    ["port"] = supervisor.HostPort.ToString(System.Globalization.CultureInfo.InvariantCulture),
                });
            // Each transition to Running during the trial starts its own waiter. The first one to
            // find the host still running after the full wait accepts the bundle.
            if (status == ProcessSupervisor.HostState.Running && onTrial)
                _ = Task.Run(AcceptAfterSteadyRunAsync);
        };
        supervisor.OnHostGaveUp += reason =>
        {
            // Outside a trial, a host that gives up is left to the supervisor and nothing is
            // rolled back.
            if (!onTrial)
                return;
            onTrial = false;

            var rolledBack = updater.RollbackToPrevious();
            logger.LogWarning(
                "The new bundle's host cannot start ({Reason}); rollback: {Result} {Detail}",
                reason, rolledBack.Result, rolledBack.Detail);
            telemetry.LogEvent("mac_update_rolled_back", new Dictionary<string, string>
            {
                ["reason"] = reason,
                ["result"] = rolledBack.Result.ToString(),
            });
            // When the rollback fails, the trial is already cleared and this launcher keeps
            // running the new bundle. That version is not quarantined.
            if (!rolledBack.Succeeded)
                return;

            // trial is non-null here because onTrial was only ever true together with a trial.
            // Quarantining trial.To makes the failed-version callback hide it from later checks.
            probation.MarkFailed(trial.To);
            probation.End();
            MacBundleUpdater.ScheduleRelaunch(layout.AppRoot);
            _ = pipeServer.BroadcastEventAsync(
                new PipeEvent { Event = "update:ui-restart" });
            shutdownCts.Cancel();
        };

        // Login item launcher. A Mac launcher update is a whole
        // new bundle; registering the launcher as a login item lets
        // the new build start at the next login. It is synced once at startup and
        // again whenever the UI asks through "login-item".
        string? loginItemExe = Environment.ProcessPath;
        void RegisterLoginItem()
        {
            // Without a process path, the login item is left as it is.
            if (loginItemExe is not null)
                LoginItem.SyncForUser(HostDiscovery.DefaultFilerHome(), loginItemExe, logger);
        }
        RegisterLoginItem();
        pipeServer.RegisterHandler("login-item", req =>
        {
            RegisterLoginItem();
            return Task.FromResult(new PipeResponse { Id = req.Id, Ok = true });
        });

        // ---- Startup -------------------------------------------------------
        await pipeServer.StartAsync(shutdownCts.Token);

        // Discovery: written before the host is started so a sandboxed host
        // that starts first finds it. The pipe parameter is the
        // CoreFX socket file a sandboxed client connects to.
        var discovery = DiscoveryPath(filerDir);
        // This is written after StartAsync, which creates the first listening instance before
        // returning, so a client that reads the file finds the pipe.
        WriteDiscovery(discovery, DiscoveryJson(
            Environment.ProcessId, PipeSocketPath(pipeName), layout.Version));

        // This is not awaited: the host starts on the thread pool while this method waits for
        // shutdown.
        _ = Task.Run(() => supervisor.StartHostAsync(shutdownCts.Token));

        try { await Task.Delay(Timeout.Infinite, shutdownCts.Token); }
        catch (OperationCanceledException) { }

        logger.LogInformation("Filer.Launcher stopping");

        // The supervisor's graceful shutdown stops the host first and only kills
        // on timeout. Quit sends no AppleEvent.
        await hostGate.WaitAsync();
        // The gate taken just above is held for the rest of the run. A restart that arrives now
        // fails its wait on the cancelled token and returns.
        await supervisor.StopHostAsync();

        // None is passed because shutdownCts is already cancelled.
        await pipeServer.StopAsync(CancellationToken.None);

        // File.Delete does not throw for a missing file. An IOException is ignored, so exit still
        // returns 0.
        RemoveDiscovery(discovery);
        supervisor.Dispose();
        return 0;
    }

    // ----- Small helpers ---------------------------------------------------

    private static int Seconds(string? value, int fallback) => Count(value, fallback) * 1000;

    /// <summary>
    /// Parsed with the invariant culture. Null, empty or non-integer text gives the fallback, and
    /// negative numbers are accepted as they are.
    /// </summary>
    private static int Count(string? value, int fallback) =>
        int.TryParse(value, System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : fallback;

    private static void WriteDiscovery(string path, string json)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The document is written to a sibling temporary file and then moved over the target. A
        // reader therefore sees the old document or the new one, never a partial one, and
        // overwrite replaces a file left by an earlier run.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, json);
        File.Move(tmp, path, overwrite: true);
    }

    private static void RemoveDiscovery(string path)
    {
        try { File.Delete(path); }
        catch (IOException) { }
    }

    /// <summary>Connect to an already-running launcher's pipe, send activate, exit.</summary>
    private static async Task SendActivateAsync(string pipeName, ILogger logger)
    {
        try
        {
            // CurrentUserOnly connects only to a pipe created by the same user.
            using var client = new NamedPipeClientStream(
                ".", pipeName, PipeDirection.InOut, PipeOptions.CurrentUserOnly);
            // The running instance gets three seconds to accept the connection.
            await client.ConnectAsync(timeout: 3000);
            var request = JsonSerializer.Serialize(
                new PipeRequest { Id = PipeIds.Of(0), Cmd = "activate" },
                PipeJsonContext.Default.PipeRequest);

            using var writer = new StreamWriter(client, leaveOpen: true) { AutoFlush = true };
            await writer.WriteLineAsync(request);
            using var reader = new StreamReader(client, leaveOpen: true);
            // This waits for the reply line so the request is read before this process exits.
            await reader.ReadLineAsync();
        }
        catch (Exception ex) when (ex is IOException or TimeoutException
            or UnauthorizedAccessException)
        {
            // Failures are only logged; the second instance still exits with 0.
            logger.LogWarning(ex, "Failed to send activate signal");
        }
    }
}
