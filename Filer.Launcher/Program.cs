using System.Diagnostics;
using System.IO.Pipes;
using System.Text.Json;
using Filer.Launcher.Models;
using Filer.Launcher.Services;
using Filer.Launcher.UI;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using DesktopHost.Logging;

class Program
{
    [STAThread]
    static async Task Main(string[] args)
    {
        // macOS has its own start-up flow.
        if (OperatingSystem.IsMacOS())
        {
            Environment.ExitCode = await MacLauncher.RunAsync(args);
            return;
        }
        if (!OperatingSystem.IsWindows())
        {
            await Console.Error.WriteLineAsync(
                "Filer.Launcher: this build has no start-up flow for this platform yet. Nothing was started.");
            Environment.ExitCode = 2;
            return;
        }

        AppDomain.CurrentDomain.UnhandledException += static (_, e) =>
        {
            var crashLog = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".filer", "logs", $"launcher-crash-{DateTime.UtcNow:yyyy-MM-dd}.log");
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(crashLog)!);
                File.AppendAllText(crashLog, $"{DateTime.Now:o} CRASH: {e.ExceptionObject}\n");
            }
            catch { /* can't log, fine */ }
        };

        var filerHome = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".filer");
        var componentsDir = Path.Combine(filerHome, "components");
        var componentsJsonPath = Path.Combine(filerHome, "components.json");
        var rollbackDir = Path.Combine(filerHome, "rollback");
        var logDir = Path.Combine(filerHome, "logs");
        Directory.CreateDirectory(logDir);

        // The shipped baseline first, then the user's file on top.
        var built = LauncherConfiguration.Build(LauncherConfiguration.PayloadDirectory(AppContext.BaseDirectory), filerHome);
        var configRoot = built.Root;
        var launcherConfig = built.Launcher;
        var pipeName = launcherConfig["PipeName"] ?? "filer-launcher";
        var mutexName = launcherConfig["MutexName"] ?? @"Global\Filer.Launcher.SingleInstance";
        var manifestUrl = launcherConfig["ManifestUrl"] ?? UpdateManifest.DefaultUrl;
        var updateCheckIntervalHours = int.Parse(
            launcherConfig["UpdateCheckIntervalHours"] ?? "4",
            System.Globalization.CultureInfo.InvariantCulture);

        using var loggerFactory = LoggerFactory.Create(builder =>
        {
            builder.AddConsole();
            builder.AddRollingFile(logDir, "launcher");
            builder.SetMinimumLevel(LogLevel.Information);
        });
        var configLogger = loggerFactory
            .CreateLogger("Filer.Launcher.Configuration");
        configLogger.LogInformation(
            "Configuration: payload {PayloadDir}\\appsettings.json + user {UserFile} ({UserFileState})",
            AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar),
            LauncherConfiguration.UserFilePath(filerHome),
            built.UserFilePresent ? "present" : "absent");
        var userFileWarning = built.UserFileWarning;
        if (userFileWarning is not null) configLogger.LogWarning("{Warning}", userFileWarning);
        var logger = loggerFactory.CreateLogger("Launcher");

        var launchArgs = LaunchArgs.Parse(args);

        // single-instance guard: hand over to the running instance if there is one.
        using var instanceMutex = new Mutex(true, mutexName, out var isNewInstance);
        if (!isNewInstance)
        {
            if (launchArgs.Hidden)
            {
                logger.LogInformation("Another instance is running; started hidden, so no window is brought up");
                return;
            }
            logger.LogInformation("Another instance is running, sending activate signal");
            try
            {
                using var client = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.CurrentUserOnly);
                client.Connect(3000);
                var msg = JsonSerializer.Serialize(new PipeRequest { Id = PipeIds.Of(0), Cmd = "activate" }, PipeJsonContext.Default.PipeRequest);
                using var writer = new StreamWriter(client, leaveOpen: true) { AutoFlush = true };
                await writer.WriteLineAsync(msg);
                using var reader = new StreamReader(client, leaveOpen: true);
                await reader.ReadLineAsync();
                return;
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Failed to send activate signal");
                return;
            }
        }

        // shadow copy: when not running from the shadow copy, create it and re-exec from there
        var shadowCopyManager = new ShadowCopyManager(filerHome, loggerFactory.CreateLogger<ShadowCopyManager>());
        if (!shadowCopyManager.IsRunningFromShadowCopy())
        {
            var source = shadowCopyManager.DetermineSource();
            var shadowExePath = shadowCopyManager.EnsureShadowCopy(source);
            logger.LogInformation("Shadow copying from {Source}, re-launching from {ShadowExe}", source, shadowExePath);

            var psi = new ProcessStartInfo
            {
                FileName = shadowExePath,
                UseShellExecute = false,
            };
            foreach (var arg in LaunchArgs.ForShadowRelaunch(args, Environment.ProcessPath))
                psi.ArgumentList.Add(arg);
            Process.Start(psi);
            return;
        }

        logger.LogInformation("Filer.Launcher starting (shadow copy mode)");

        var telemetry = new LauncherEventSink(logger, filerHome);
        telemetry.LogEvent("launcher_start");

        // bootstrap — must block before host start
        var downloader = new ComponentDownloader(null, loggerFactory.CreateLogger<ComponentDownloader>());
        var updateSignatures = UpdateSignatures.Load(filerHome, loggerFactory.CreateLogger<UpdateSignatures>());
        var bootstrap = new BootstrapService(downloader, loggerFactory.CreateLogger<BootstrapService>(), updateSignatures);
        var bootstrapFailed = false;

        if (!BootstrapService.AreComponentsInstalled(componentsDir))
        {
            logger.LogInformation("Components missing, starting bootstrap...");
            telemetry.LogEvent("bootstrap_started");
#if WINDOWS
            ISplash? splash = Splash.Show();
#else
            ISplash? splash = null; // only the Windows build carries the splash
#endif
            try
            {
                var lastLoggedPercent = -1;
                await bootstrap.BootstrapAsync(componentsDir, componentsJsonPath, manifestUrl, status =>
                {
                    if (status.Phase == "error")
                    {
                        logger.LogError("Bootstrap error: {Error}", status.Error);
                    }
                    else if (status.Percent.HasValue)
                    {
                        var bucket = status.Percent.Value / 5; // log at most every 5%
                        if (bucket != lastLoggedPercent / 5)
                        {
                            lastLoggedPercent = status.Percent.Value;
                            logger.LogInformation("Bootstrap: {Phase} {Percent}%", status.Phase, status.Percent);
                        }
                    }
                    else
                    {
                        logger.LogInformation("Bootstrap: {Phase} {Message}", status.Phase, status.Message ?? "");
                    }
                    splash?.UpdateStatus(status.Phase, status.Percent, status.Message ?? status.Error);
                });
                splash?.UpdateStatus("ready", 100);
                telemetry.LogEvent("bootstrap_completed");
                await Task.Delay(500);
            }
            catch (Exception ex)
            {
                // Keep running with the pipe server and supervisor so the UI can report the failure.
                logger.LogError(ex, "Bootstrap failed — continuing with pipe server so UI can report status");
                telemetry.LogEvent("bootstrap_failed", new Dictionary<string, string> { ["error"] = ex.Message });
                telemetry.LogException(ex, "bootstrap");
                telemetry.TrackCrash("bootstrap-failed", ex.Message, ex.StackTrace,
                    new Dictionary<string, string> { ["exception_type"] = ex.GetType().FullName ?? "Exception" });
                bootstrapFailed = true;
                splash?.UpdateStatus("error", null, ex.Message);
                // Give the user a moment to read the error before the splash dismisses.
                await Task.Delay(3000);
            }
            finally
            {
                splash?.Close();
                logger.LogInformation("Bootstrap section complete, proceeding to services");
            }
        }

        logger.LogInformation("Creating services...");
        var healthCheckInterval = int.Parse(launcherConfig["HealthCheckIntervalSeconds"] ?? "30",
            System.Globalization.CultureInfo.InvariantCulture) * 1000;
        var healthCheckTimeout = int.Parse(launcherConfig["HealthCheckTimeoutSeconds"] ?? "5",
            System.Globalization.CultureInfo.InvariantCulture) * 1000;
        var healthCheckGrace = int.Parse(launcherConfig["HealthCheckGraceSeconds"] ?? "60",
            System.Globalization.CultureInfo.InvariantCulture) * 1000;
        var maxRestartAttempts = int.Parse(launcherConfig["MaxRestartAttempts"] ?? "3",
            System.Globalization.CultureInfo.InvariantCulture);
        var restartDelayMs = int.Parse(launcherConfig["RestartDelayMs"] ?? "2000",
            System.Globalization.CultureInfo.InvariantCulture);
        var startupPollIntervalMs = int.Parse(launcherConfig["StartupPollIntervalMs"] ?? "1000",
            System.Globalization.CultureInfo.InvariantCulture);
        var startupMaxWaitMs = int.Parse(launcherConfig["StartupMaxWaitSeconds"] ?? "30",
            System.Globalization.CultureInfo.InvariantCulture) * 1000;
        var stableHealthThreshold = int.Parse(launcherConfig["StableHealthThreshold"] ?? "10",
            System.Globalization.CultureInfo.InvariantCulture);
        var healthCheckFailureThreshold = int.Parse(launcherConfig["HealthCheckFailureThreshold"] ?? "3",
            System.Globalization.CultureInfo.InvariantCulture);
        var supervisor = new ProcessSupervisor(
            loggerFactory.CreateLogger<ProcessSupervisor>(),
            componentsDir, logDir,
            healthCheckInterval, healthCheckTimeout, healthCheckGrace,
            maxRestartAttempts, restartDelayMs, startupPollIntervalMs, startupMaxWaitMs,
            stableHealthThreshold, 3000, 20000, 500,
            telemetry,
            healthCheckFailureThreshold, 900000)
        {
            LauncherExe = launchArgs.LauncherExe
        };

        // --- Update manager ---
        var updateManager = new UpdateManager(
            downloader,
            loggerFactory.CreateLogger<UpdateManager>(),
            componentsDir,
            rollbackDir,
            componentsJsonPath,
            manifestUrl,
            updateSignatures,
            null);

        // Probation policy + rollback orchestration.
        var probation = new ProbationCoordinator(updateManager, logger, telemetry);

        // Pipe server
        var pipeServer = new PipeServer(pipeName, loggerFactory.CreateLogger<PipeServer>());
        var shutdownCts = new CancellationTokenSource();

        pipeServer.RegisterHandler("status", HandleStatusAsync);
        pipeServer.RegisterHandler("restart-host", HandleRestartHostAsync);
        pipeServer.RegisterHandler("check-updates", HandleCheckUpdatesAsync);

        // Update state machine
        var updateInProgress = 0;
        var lastUpdateApplied = DateTime.MinValue;
        var lastUpdateFailed = DateTime.MinValue;
        Task? updateDownloadTask = null;
        CancellationTokenSource? downloadLingerCts = null;
        var uiRestarting = false;
        string? uiClosingReason = null;
        var rollbackInProgress = 0;
        var startHidden = launchArgs.Hidden;

        // The UI reports /ui-ready once its page has loaded.
        pipeServer.RegisterHandler("ui-ready", HandleUiReadyAsync);

        supervisor.OnHostGaveUp += reason =>
        {
            var hostOutcome = probation.OnHostGaveUp(reason);
            if (hostOutcome.DidRollBack) _ = RecoverFromRollbackAsync(hostOutcome.Record!, hostOutcome.RestartUi);
        };
        supervisor.OnUiExited += (exitCode, closingSeen) =>
        {
            // A deliberate restart or an announced close is not a crash.
            if (uiRestarting || uiClosingReason != null) return;

            var exitOutcome = probation.OnUiExited(probation.UiGeneration, exitCode, null);
            if (exitOutcome.DidRollBack) _ = RecoverFromRollbackAsync(exitOutcome.Record!, true);
        };

        // Apply-updates command — explicit user action from the settings view.
        pipeServer.RegisterHandler("apply-updates", HandleApplyUpdatesAsync);

        pipeServer.RegisterHandler("versions", HandleVersionsAsync);

        var loginItemExe = launchArgs.LauncherExe ?? Environment.ProcessPath;
        SyncLoginItem();

        pipeServer.RegisterHandler("login-item", req =>
        {
            SyncLoginItem();
            return Task.FromResult(new PipeResponse { Id = req.Id, Ok = true });
        });
        pipeServer.RegisterHandler("activate", async req =>
        {
            await pipeServer.BroadcastEventAsync(new PipeEvent { Event = "activate" });
            return new PipeResponse { Id = req.Id, Ok = true };
        });

        pipeServer.RegisterHandler("restart-ui", HandleRestartUiAsync);
        pipeServer.RegisterHandler("restart-all", HandleRestartAllAsync);

        pipeServer.RegisterHandler("ui-closing", HandleUiClosingAsync);

        // Shutdown command
        pipeServer.RegisterHandler("shutdown", async req =>
        {
            logger.LogInformation("Shutdown requested via pipe");
            await pipeServer.BroadcastEventAsync(new PipeEvent { Event = "shutting-down" });
            shutdownCts.Cancel();
            return new PipeResponse { Id = req.Id, Ok = true };
        });

        // Forward host status changes to UI via pipe events
        supervisor.OnHostStatusChanged += (status, reason) =>
        {
            _ = pipeServer.BroadcastEventAsync(supervisor.StatusEvent(status, reason));

            switch ((status, reason))
            {
                case (ProcessSupervisor.HostState.Running, _):
                    telemetry.LogEvent("host_ready", new Dictionary<string, string> { ["port"] = supervisor.HostPort.ToString(System.Globalization.CultureInfo.InvariantCulture) });
                    break;

                case (ProcessSupervisor.HostState.Crashed, "crash"):
                    telemetry.LogEvent("host_crash");
                    telemetry.TrackCrash("host-crashed", "Host process exited unexpectedly (reason=crash).", null,
                        new Dictionary<string, string> { ["port"] = supervisor.HostPort.ToString(System.Globalization.CultureInfo.InvariantCulture) });
                    break;

                case (ProcessSupervisor.HostState.Crashed, "timeout"):
                    telemetry.LogEvent("host_timeout");
                    telemetry.TrackCrash("host-spawn-failed", "Host process did not reach ready state within startup budget (reason=timeout).", null,
                        new Dictionary<string, string> { ["port"] = supervisor.HostPort.ToString(System.Globalization.CultureInfo.InvariantCulture) });
                    break;

                case (ProcessSupervisor.HostState.Crashed, "unhealthy"):
                    telemetry.TrackCrash("host-unhealthy", "Host health-check threshold breached.", null,
                        new Dictionary<string, string> { ["port"] = supervisor.HostPort.ToString(System.Globalization.CultureInfo.InvariantCulture) });
                    break;
            }
        };

        await pipeServer.StartAsync(shutdownCts.Token);

        await supervisor.WaitForUiChildrenAsync(TimeSpan.FromSeconds(5), CancellationToken.None);

        // Promote updates staged by the previous launcher run.
        var bootPromotion = updateManager.ApplyPendingUpdates();
        PromotionTelemetry.Record(telemetry, bootPromotion, "boot");
        if (bootPromotion.Applied) lastUpdateApplied = DateTime.UtcNow;
        if (bootPromotion.Failure is not null) lastUpdateFailed = DateTime.UtcNow;

        if (!bootstrapFailed)
        {
            try
            {
                var preHostCheck = await updateManager.CheckForUpdatesAsync(CancellationToken.None);
                var selfUpdate = preHostCheck.Available.FirstOrDefault(a => a.Component == "launcher");
                if (selfUpdate is not null)
                {
                    logger.LogInformation(
                        "Applying launcher self-update before host start: {From} → {To}",
                        selfUpdate.FromVersion, selfUpdate.ToVersion);
                    await updateManager.ApplyUpdatesAsync(new[] { "launcher" }, null, CancellationToken.None);
                    lastUpdateApplied = DateTime.UtcNow;
                }
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Pre-start launcher update check failed — continuing");
            }
        }

        PrepareUiForLaunch();
        if (!StartUi())
        {
            telemetry.TrackCrash("ui-start-failed", "The UI did not start at launch.", null, null);
            var startOutcome = probation.OnUiStartFailed();
            if (startOutcome.DidRollBack) _ = RecoverFromRollbackAsync(startOutcome.Record!, true);
        }

        if (!bootstrapFailed)
        {
            logger.LogInformation("Starting host...");
            long prepMs;
            using (var p = Process.GetCurrentProcess())
                prepMs = (long)(DateTime.Now - p.StartTime).TotalMilliseconds;
            var spawnWatch = Stopwatch.StartNew();
            await supervisor.StartHostAsync(shutdownCts.Token);
            if (supervisor.Status == ProcessSupervisor.HostState.Running)
            {
                telemetry.TrackEvent(LauncherTelemetryEvents.StartupPhases, new Dictionary<string, string>
                {
                    ["prepMs"] = prepMs.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    ["readyMs"] = spawnWatch.ElapsedMilliseconds.ToString(System.Globalization.CultureInfo.InvariantCulture),
                });
            }
        }
        else
        {
            logger.LogWarning("Skipping host start — bootstrap failed, components may be missing");
        }

        // Background update check loop
        using var updateTimer = new PeriodicTimer(TimeSpan.FromHours(updateCheckIntervalHours));

        _ = Task.Run(UpdateCheckLoopAsync, shutdownCts.Token);

        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            shutdownCts.Cancel();
        };

        AppDomain.CurrentDomain.ProcessExit += (_, _) => shutdownCts.Cancel();

        try { await Task.Delay(Timeout.Infinite, shutdownCts.Token); }
        catch (OperationCanceledException) { }

        // Let pending updates finish downloading (up to 10 min)
        var pendingDownload = updateDownloadTask;
        if (pendingDownload != null && !pendingDownload.IsCompleted)
        {
            logger.LogInformation("UI exited during update download; waiting for completion (max 10 min)");
            try
            {
                downloadLingerCts!.CancelAfter(TimeSpan.FromMinutes(10));
                await pendingDownload;
                logger.LogInformation("Update download completed during background phase");
            }
            catch (OperationCanceledException)
            {
                logger.LogWarning("Update download timed out after 10 min; partial files preserved for next launch");
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Update download failed during background phase");
            }
        }

        telemetry.LogEvent("launcher_shutdown", new Dictionary<string, string>
        {
            ["duration_seconds"] = telemetry.SessionDurationSeconds.ToString("F0", System.Globalization.CultureInfo.InvariantCulture)
        });
        logger.LogInformation("Shutting down...");
        await supervisor.StopHostAsync(true, null);
        await pipeServer.StopAsync(CancellationToken.None);
        supervisor.Dispose();
        logger.LogInformation("Filer.Launcher stopped");
        return;

        async Task<PipeResponse> HandleStatusAsync(PipeRequest req)
        {
            var lastRollback = updateManager.ReadState().LastRollback;
            var reply = supervisor.StatusReply(req);
            reply.Ok = !bootstrapFailed;
            reply.Status = bootstrapFailed ? "bootstrap_failed" : null;
            reply.RolledBack = lastRollback == null ? null : RollbackInfo.FromRecord(lastRollback);
            return reply;
        }

        async Task<PipeResponse> HandleRestartHostAsync(PipeRequest req)
        {
            var restart = supervisor.RestartHostAsync(new ProcessSupervisor.StopReason("window_request", 0), CancellationToken.None);
            _ = restart.ContinueWith(
                t => logger.LogWarning(t.Exception?.GetBaseException(), "restart-host request faulted (ISSUE-195)"),
                TaskContinuationOptions.OnlyOnFaulted);
            return new PipeResponse { Id = req.Id, Ok = true, Status = "accepted" };
        }

        async Task<PipeResponse> HandleCheckUpdatesAsync(PipeRequest req)
        {
            var check = await updateManager.CheckForUpdatesAsync(CancellationToken.None);
            return new PipeResponse
            {
                Id = req.Id,
                Ok = true,
                Available = check.Available.Select(u => new UpdateInfo { Component = u.Component, From = u.FromVersion, To = u.ToVersion }).ToArray(),
                Compatible = check.Compatible,
                Launcher = ComponentState.Read(componentsJsonPath).Launcher.Version,
                ManifestProtocol = check.ManifestProtocol,
                NewestUi = check.NewestUi
            };
        }

        bool StartUi()
        {
            var generation = probation.OnUiStarted();
            uiClosingReason = null;
            var started = supervisor.StartUi(pipeName, startHidden);
            startHidden = false;
            if (started)
            {
                // If the UI never reports ready but stays alive with a running host, accept it.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await Task.Delay(ProbationCoordinator.AliveFallback, shutdownCts.Token);
                        if (probation.UiGeneration == generation && supervisor.IsUiRunning
                            && supervisor.Status == ProcessSupervisor.HostState.Running)
                        {
                            probation.OnUiReady(generation, true, "alive-fallback");
                        }
                    }
                    catch (OperationCanceledException) { }
                });
            }
            return started;
        }

        async Task RecoverFromRollbackAsync(RollbackRecord rollbackRecord, bool restartUi)
        {
            if (Interlocked.CompareExchange(ref rollbackInProgress, 1, 0) != 0) return;
            uiRestarting = true;
            try
            {
                logger.LogWarning("[rollback] recovering previous set {To} (rolled back from {From}; restartUi={RestartUi})",
                    rollbackRecord.To, rollbackRecord.From, restartUi);
                lastUpdateFailed = DateTime.UtcNow;
                if (restartUi)
                {
                    supervisor.StopUi();
                    await supervisor.WaitForUiChildrenAsync(TimeSpan.FromSeconds(5), CancellationToken.None);
                }
                await supervisor.StopHostAsync(true, null);
                PrepareUiForLaunch();
                try
                {
                    await supervisor.StartHostAsync(CancellationToken.None);
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "[rollback] host start failed on the restored set");
                }
                if (restartUi || !supervisor.IsUiRunning)
                {
                    for (var attempt = 1; attempt <= 10; attempt++)
                    {
                        if (StartUi()) break;
                        logger.LogWarning("[rollback] StartUi attempt {Attempt}/10 failed — retrying in 3s", attempt);
                        await Task.Delay(3000);
                    }
                }
                logger.LogWarning("[rollback] recovery complete");
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[rollback] recovery failed");
            }
            finally
            {
                uiRestarting = false;
                Interlocked.Exchange(ref rollbackInProgress, 0);
            }
        }

        async Task<PipeResponse> HandleUiReadyAsync(PipeRequest req)
        {
            var hostRunning = supervisor.Status == ProcessSupervisor.HostState.Running;
            var verified = probation.OnUiReady(probation.UiGeneration, hostRunning, "ui-ready");
            return new PipeResponse { Id = req.Id, Ok = true, Status = verified ? "verified" : null };
        }

        async Task<PipeResponse> HandleApplyUpdatesAsync(PipeRequest req)
        {
            if (updateManager.HasPendingProbation)
            {
                logger.LogWarning("apply-updates refused: the previous update set is still on probation");
                return new PipeResponse { Id = req.Id, Ok = false, Status = "probation_pending" };
            }
            if (Interlocked.CompareExchange(ref updateInProgress, 1, 0) != 0)
            {
                return new PipeResponse { Id = req.Id, Ok = false, Status = "update_in_progress" };
            }
            lastUpdateApplied = DateTime.UtcNow;
            var components = req.Components ?? Array.Empty<string>();
            downloadLingerCts = new CancellationTokenSource();
            var downloadCt = downloadLingerCts.Token;
            updateDownloadTask = Task.Run(async () =>
            {
                try
                {
                    await updateManager.StageUpdatesAsync(components, (phase, percent) =>
                    {
                        _ = pipeServer.BroadcastEventAsync(new PipeEvent { Event = "progress", Phase = phase, Percent = percent });
                    }, downloadCt);
                    await pipeServer.BroadcastEventAsync(new PipeEvent { Event = "update:completed", Applied = components });
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Update failed");
                    await pipeServer.BroadcastEventAsync(new PipeEvent
                    {
                        Event = "update:failed",
                        Error = ex.Message,
                        Reason = ex is UpdateSignatureRefusedException ? "signature-refused" : null
                    });
                }
                finally
                {
                    Interlocked.Exchange(ref updateInProgress, 0);
                }
            });
            return new PipeResponse { Id = req.Id, Ok = true, Status = "started" };
        }

        async Task<PipeResponse> HandleVersionsAsync(PipeRequest req)
        {
            var state = ComponentState.Read(componentsJsonPath);
            return new PipeResponse
            {
                Id = req.Id,
                Ok = true,
                Ui = state.Ui.Version,
                Host = state.Host.Version,
                Ai = state.Ai.Version,
                Launcher = state.Launcher.Version
            };
        }

        void SyncLoginItem()
        {
            if (loginItemExe != null)
                LoginItem.SyncForUser(HostDiscovery.DefaultFilerHome(), loginItemExe, logger);
        }

        async Task<PipeResponse> HandleRestartUiAsync(PipeRequest req)
        {
            logger.LogInformation("UI restart requested for update — stopping UI, applying pending updates, restarting");
            uiRestarting = true;
            supervisor.StopUi();
            await supervisor.WaitForUiChildrenAsync(TimeSpan.FromSeconds(5), CancellationToken.None);
            try
            {
                var promotion = updateManager.ApplyPendingUpdates();
                PromotionTelemetry.Record(telemetry, promotion, "restart_ui");
                if (promotion.Applied)
                {
                    lastUpdateApplied = DateTime.UtcNow;
                    lastUpdateFailed = DateTime.MinValue;
                }
                else
                {
                    lastUpdateFailed = DateTime.UtcNow;
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to apply pending updates — launching existing UI");
                lastUpdateFailed = DateTime.UtcNow;
            }
            PrepareUiForLaunch();
            for (var attempt = 1; attempt <= 3; attempt++)
            {
                if (StartUi()) break;
                logger.LogWarning("UI launch attempt {Attempt}/3 failed — retrying in 2s", attempt);
                await Task.Delay(2000);
            }
            uiRestarting = false;
            return new PipeResponse { Id = req.Id, Ok = true };
        }

        Task<PipeResponse> HandleRestartAllAsync(PipeRequest req)
        {
            if (uiRestarting)
            {
                logger.LogWarning("[restart-all] already in progress — ignoring duplicate request");
                return Task.FromResult(new PipeResponse { Id = req.Id, Ok = false, Status = "restart_in_progress" });
            }
            uiRestarting = true;
            logger.LogInformation("[restart-all] request received — scheduling background task");
            _ = Task.Run(RestartAllAsync);
            return Task.FromResult(new PipeResponse { Id = req.Id, Ok = true, Status = "started" });
        }

        async Task RestartAllAsync()
        {
            logger.LogInformation("[restart-all] begin");
            try
            {
                logger.LogInformation("[restart-all] step 1/5: StopUi (graceful path)");
                await pipeServer.BroadcastEventAsync(new PipeEvent { Event = "update:ui-restart" });
                logger.LogInformation("[restart-all] waiting 4000ms for graceful UI exit (2s app.quit delay + 2s buffer)");
                await Task.Delay(4000);
                supervisor.StopUi();
                logger.LogInformation("[restart-all] step 1/5: StopUi returned");

                logger.LogInformation("[restart-all] step 2/5: StopHostAsync");
                await supervisor.StopHostAsync(true, null);
                logger.LogInformation("[restart-all] step 2/5: StopHostAsync returned");
                await supervisor.WaitForUiChildrenAsync(TimeSpan.FromSeconds(5), CancellationToken.None);

                logger.LogInformation("[restart-all] step 3/5: ApplyPendingUpdates");
                try
                {
                    var promotion = updateManager.ApplyPendingUpdates();
                    PromotionTelemetry.Record(telemetry, promotion, "restart_all");
                    if (promotion.Applied)
                    {
                        lastUpdateApplied = DateTime.UtcNow;
                        lastUpdateFailed = DateTime.MinValue;
                        logger.LogInformation("[restart-all] step 3/5: ApplyPendingUpdates applied");
                    }
                    else
                    {
                        lastUpdateFailed = DateTime.UtcNow;
                        logger.LogWarning("[restart-all] step 3/5: ApplyPendingUpdates: no components applied (file lock or no pending downloads)");
                    }
                }
                catch (Exception ex)
                {
                    lastUpdateFailed = DateTime.UtcNow;
                    logger.LogError(ex, "[restart-all] step 3/5: ApplyPendingUpdates failed — continuing with existing components");
                }

                logger.LogInformation("[restart-all] step 4/5: StartHostAsync");
                try
                {
                    await supervisor.StartHostAsync(CancellationToken.None);
                    logger.LogInformation("[restart-all] step 4/5: StartHostAsync returned");
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "[restart-all] step 4/5: StartHostAsync failed — continuing to start UI");
                }

                if (Volatile.Read(ref rollbackInProgress) == 1)
                {
                    logger.LogWarning("[restart-all] the applied set was rolled back during host start — recovery owns the rest");
                    return;
                }

                PrepareUiForLaunch();
                logger.LogInformation("[restart-all] step 5/5: StartUi (up to 10 attempts over ~30s)");
                var uiStarted = false;
                for (var attempt = 1; attempt <= 10; attempt++)
                {
                    if (StartUi())
                    {
                        uiStarted = true;
                        logger.LogInformation("[restart-all] step 5/5: StartUi succeeded on attempt {Attempt}", attempt);
                        break;
                    }
                    logger.LogWarning("[restart-all] StartUi attempt {Attempt}/10 failed — retrying in 3s", attempt);
                    await Task.Delay(3000);
                }

                if (uiStarted)
                {
                    logger.LogInformation("[restart-all] complete");
                    return;
                }

                logger.LogError("[restart-all] FAILED — UI did not start after 10 attempts; launcher remains running but no window is visible");
                telemetry.LogEvent("restart_all_ui_start_failed");
                telemetry.TrackCrash("ui-restart-failed", "UI did not start after 10 attempts during restart-all.", null, null);
                var failOutcome = probation.OnUiStartFailed();
                if (failOutcome.DidRollBack) _ = RecoverFromRollbackAsync(failOutcome.Record!, true);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[restart-all] unhandled exception");
            }
            finally
            {
                if (Volatile.Read(ref rollbackInProgress) == 0)
                {
                    uiRestarting = false;
                }
                logger.LogInformation("[restart-all] end");
            }
        }

        async Task<PipeResponse> HandleUiClosingAsync(PipeRequest req)
        {
            uiClosingReason = req.Reason ?? "unknown";
            if (uiRestarting)
            {
                logger.LogInformation("UI closing during restart — suppressing launcher shutdown");
                supervisor.OnUiClosing();
                return new PipeResponse { Id = req.Id, Ok = true };
            }

            var closeOutcome = probation.OnUiExited(probation.UiGeneration, null, uiClosingReason);
            if (closeOutcome.DidRollBack)
            {
                logger.LogWarning("UI closing ({Reason}) before verifying the applied set — rolled back, recovering instead of shutting down", uiClosingReason);
                supervisor.OnUiClosing();
                _ = RecoverFromRollbackAsync(closeOutcome.Record!, true);
                return new PipeResponse { Id = req.Id, Ok = true };
            }

            logger.LogInformation("UI closing ({Reason}) — initiating launcher shutdown", uiClosingReason);
            supervisor.OnUiClosing();
            await pipeServer.BroadcastEventAsync(new PipeEvent { Event = "shutting-down" });
            shutdownCts.Cancel();
            return new PipeResponse { Id = req.Id, Ok = true };
        }

        async Task UpdateCheckLoopAsync()
        {
            await Task.Delay(TimeSpan.FromSeconds(30), shutdownCts.Token);
            while (!shutdownCts.Token.IsCancellationRequested)
            {
                try
                {
                    var recentlyApplied = DateTime.UtcNow - lastUpdateApplied < TimeSpan.FromMinutes(10);
                    var recentlyFailed = lastUpdateFailed != DateTime.MinValue
                        && DateTime.UtcNow - lastUpdateFailed < TimeSpan.FromHours(1);
                    if (!recentlyApplied && !recentlyFailed)
                    {
                        var check = await updateManager.CheckForUpdatesAsync(shutdownCts.Token);
                        if (check.Available.Count > 0)
                        {
                            await pipeServer.BroadcastEventAsync(new PipeEvent
                            {
                                Event = "update:available",
                                Updates = check.Available.Select(u => new UpdateInfo { Component = u.Component, From = u.FromVersion, To = u.ToVersion }).ToArray()
                            });
                        }
                    }
                    else if (recentlyApplied)
                    {
                        logger.LogDebug("Update check skipped — updates were applied within the last 10 minutes");
                    }
                    else
                    {
                        logger.LogInformation("Update check suppressed — last apply attempt failed {Elapsed:F0}m ago (circuit breaker: 1h cooldown)",
                            (DateTime.UtcNow - lastUpdateFailed).TotalMinutes);
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    logger.LogWarning(ex, "Update check failed");
                }

                if (!await updateTimer.WaitForNextTickAsync(shutdownCts.Token)) break;
            }
        }

        void PrepareUiForLaunch()
        {
            try
            {
                UiSlots.MigrateLegacyLayout(componentsDir, ComponentState.Read(componentsJsonPath), logger);
                updateManager.RecoverUiIfNeeded();
                var state = ComponentState.Read(componentsJsonPath);

                var uiVersion = state.Ui.Version;
                if (!string.IsNullOrEmpty(uiVersion) && uiVersion != "0.0.0")
                {
                    var slot = UiSlots.SlotDir(componentsDir, uiVersion);
                    if (!UiComposer.EnsureComposed(componentsDir, slot, logger))
                    {
                        logger.LogWarning("UI slot {Slot} is not composed and could not be repaired — StartUi fallback will resolve a slot", slot);
                    }
                }

                var previousVersion = state.Ui.PreviousVersion;
                if (!string.IsNullOrEmpty(previousVersion) && previousVersion != "0.0.0")
                {
                    var previousSlot = UiSlots.SlotDir(componentsDir, previousVersion);
                    if (!UiComposer.EnsureComposed(componentsDir, previousSlot, logger))
                    {
                        logger.LogWarning("Rollback UI slot {Slot} is not composed and could not be repaired — rollback may be unavailable if needed", previousSlot);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "PrepareUiForLaunch encountered an error — StartUi fallback will resolve a slot");
            }
        }
    }
}
