using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using MelnoTro.Host.Protocol;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ChildProcessGuard;
using DalraDex.Mcp.Channels;
using DalraDex.Mcp.Endpoints;
using DalraDex.Rag;
using DalraDex.Rag.Services;
using DalraDex.Wire;

namespace DalraDex.Mcp.Sessions;

/// <summary>
/// Manages dalradex child process lifecycle.
/// </summary>
public sealed partial class AgentProcessManager : IAsyncDisposable, DalraDex.Mcp.WorkingAgent.SelfHealing.ISessionTerminator
{
    // ChannelRegistry provides the per-channel sessions path.
    private readonly ChannelRegistry _channelRegistry;
    private readonly ILogger<AgentProcessManager> _logger;
    private readonly DalraDex.Mcp.Errors.IRemoteCrashSink _crashSink;
    private readonly DalraDex.Mcp.WorkingAgent.AgentTree.AgentContextResolver _agentContextResolver;
    private readonly DalraDex.Mcp.WorkingAgent.Pipeline.PendingWriteRegistry _pendingWrites;
    private readonly DalraDex.Mcp.Plugins.Runtime.PluginRuntimeSupervisor _pluginRuntime;
    private readonly LiveChatRouteResolver _chatRoute;
    private readonly DalraDex.Mcp.Hosting.HostCredentials _hostCredentials;
    private readonly CommandAllowList _commandAllow;

    private readonly AgentProcessOptions _opts;
    /// <summary>
    /// Keyed by session id. SpawnAsync overwrites an existing entry under the same id.
    /// </summary>
    private readonly ConcurrentDictionary<string, AgentSession> _sessions = new();
    private readonly ProcessGuardian _guardian = new();

    internal ConcurrentDictionary<string, AgentSession> SessionsForTesting => _sessions;

    // Keep at most this many interactive sessions alive at once. Past the cap, the
    // least-recently-used one is evicted (its child terminated) so a host with a pile of
    // remembered sessions doesn't pile up running processes.
    private const int MaxIdleInteractiveSessions = 5;

    // Working Agent sessions are deliberately excluded from eviction/reclaim — a waiting
    // working agent must never be rug-pulled.

    // A dalradex child that dies before it reports ready writes its fatal error to its own
    // stderr using a distinctive marker. The manager harvests it so the chat bubble / crash
    // log shows the real initialization failure instead of a contextless "exited
    // before session was ready".
    internal const string InitFatalMarker = "[dalradex:init] FATAL";
    private const string InitFatalFailedPrefix = "agent loop creation failed:";
    private const int InitFatalMessageMaxChars = 300;
    private const string InitFatalFrameSeparator = " | at ";

    public AgentProcessManager(
        IOptions<AgentProcessOptions> opts,
        ChannelRegistry channelRegistry,
        ILogger<AgentProcessManager> logger,
        DalraDex.Mcp.Errors.IRemoteCrashSink? crashSink = null,
        DalraDex.Mcp.WorkingAgent.AgentTree.AgentContextResolver? agentContextResolver = null,
        DalraDex.Mcp.WorkingAgent.Pipeline.PendingWriteRegistry? pendingWrites = null,
        DalraDex.Mcp.Plugins.Runtime.PluginRuntimeSupervisor? pluginRuntime = null,
        LiveChatRouteResolver? chatRoute = null,
        DalraDex.Mcp.Hosting.HostCredentials? hostCredentials = null,
        CommandAllowList? commandAllow = null)
    {
        _channelRegistry = channelRegistry;
        _logger = logger;
        // The optional collaborators may hold null. Every use below goes through ?. or an explicit
        // null check.
        _crashSink = crashSink!;
        _agentContextResolver = agentContextResolver!;
        _pendingWrites = pendingWrites!;
        _pluginRuntime = pluginRuntime!;
        _chatRoute = chatRoute!;
        _hostCredentials = hostCredentials!;
        _commandAllow = commandAllow!;
        _opts = opts.Value;
    }

    // folderPath, when given, overrides agentFolderPath as the session's bound folder.
    // Callers that pass only agentFolderPath bind that folder.
    public async Task<AgentSession> SpawnAsync(
        string sessionId,
        string channelId,
        string? agentFolderPath = null,
        IReadOnlyList<string>? pluginAllowList = null,
        IReadOnlyList<string>? disabledGuardRules = null,
        string? trustLevel = null,
        string? folderPath = null,
        // Per-call wake source ("workdesk" / "watcher" / "finalizer" / "nudge" / "user" / ...)
        // included in the Information-level spawn log.
        string? triggerSource = null,
        // The caller's per-agent auto list, forwarded to the child as
        // FILER_TRUST_AUTO_ACTIONS. Null/empty → nothing is forwarded.
        IReadOnlyList<string>? autoActions = null,
        IReadOnlyList<string>? confirmActions = null,
        IReadOnlyList<string>? requiredPlugins = null,
        IReadOnlyList<string>? skillAllowList = null,
        // Tool groups pinned by the caller — forwarded as FILER_PINNED_TOOLS.
        IReadOnlyList<string>? pinnedTools = null,
        IReadOnlyList<string>? foreignWritePaths = null,
        IReadOnlyList<string>? writeOnlyPaths = null,
        IReadOnlyList<string>? itemPaths = null,
        IReadOnlyList<RunHandOffTarget>? handOffTargets = null,
        CancellationToken ct = default)
    {
        // The session id is quoted into the child's command line; a quote or backslash
        // would break out of that argument.
        if (sessionId is not null && (sessionId.Contains('"') || sessionId.Contains('\\')))
        {
            throw new ArgumentException("Session id must not contain quotes or backslashes.", nameof(sessionId));
        }

        // The session id also names the transcript, working folder and write-scope file
        // under the channel's sessions directory, so it must be a single file-name segment.
        if (sessionId is not null
            && (sessionId is "." or ".."
                || Path.IsPathRooted(sessionId)
                || sessionId.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
                || sessionId.Contains(Path.DirectorySeparatorChar)
                || sessionId.Contains(Path.AltDirectorySeparatorChar)))
        {
            throw new ArgumentException("Session id must be a single file name without path segments.", nameof(sessionId));
        }

        // This is logged on every spawn, not once per host.
        if (_opts.CliSourcePath != null)
        {
            LogCliSourcePath(_logger, _opts.CliSourcePath);
        }

        var session = new AgentSession
        {
            SessionId = sessionId,
            ChannelId = channelId,
            IsWorkingAgent = !string.IsNullOrEmpty(agentFolderPath),
            PluginAllowList = pluginAllowList,
            ForeignWritePaths = foreignWritePaths,
            WriteOnlyPaths = writeOnlyPaths,
            ItemPaths = itemPaths,
            // The folder allow-list and the commit re-check keep their existing source.
            WriteScopeRoot = agentFolderPath,
        };

        // The session is registered before eviction runs, so it counts among the candidates for
        // the cap.
        _sessions[sessionId] = session;

        // Cap idle interactive sessions BEFORE this child is launched, so a host that comes
        // back up to a big pile of sessions never runs them all at once.
        await EvictOverflowInteractiveSessionsAsync();

        // Ensure transcript path exists
        _channelRegistry.EnsureSessionsDirectory(channelId);
        var sessionsPath = _channelRegistry.GetSessionsPath(channelId);
        // Layout under the channel's sessions directory: <id>.jsonl is the transcript, and <id>/
        // holds working/ and write-scope.json.
        session.TranscriptPath = Path.Combine(sessionsPath, $"{sessionId}.jsonl");

        // Touch empty transcript only for interactive sessions. Working Agents never
        // consume a transcript.
        if (!session.IsWorkingAgent && !File.Exists(session.TranscriptPath))
        {
            // The file is written only when absent, so an existing transcript survives a respawn
            // for resume.
            await File.WriteAllTextAsync(session.TranscriptPath, "", ct);
        }

        // Persist the session's folder binding so a reconnected session still knows which
        // folder it operates on. The folderPath override falls back to agentFolderPath, so
        // every spawn that has a folder gets the binding.
        var boundFolderPath = folderPath ?? agentFolderPath;
        session.FolderPath = boundFolderPath;
        if (!string.IsNullOrWhiteSpace(boundFolderPath))
        {
            await SessionFileReader.WriteSessionMetaAsync(sessionsPath, sessionId, boundFolderPath, ct);
        }

        // This quoting is why the quote and backslash check above exists.
        var (command, arguments) = DalraDexLaunch.ResolveCommand(
            _opts,
            $"--http --session-id \"{sessionId}\"",
            _logger);

        var psi = new ProcessStartInfo
        {
            FileName = command,
            Arguments = arguments,
            RedirectStandardInput = false,
            RedirectStandardOutput = false, // not used — dalradex speaks HTTP
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        // The route is resolved at every spawn, so a changed chat route reaches the next child.
        DalraDexLaunch.ApplyBaseEnvironment(psi, _opts, _chatRoute?.Resolve());
        // Forward the host's write-conflict retry-count override (if any) so the child
        // picks it up instead of falling back to its compiled default.
        var retryOverride = Environment.GetEnvironmentVariable("FILER_WRITE_RETRY_MAX");
        // An empty value counts as unset and is not forwarded.
        if (!string.IsNullOrEmpty(retryOverride))
        {
            psi.Environment["FILER_WRITE_RETRY_MAX"] = retryOverride;
        }

        // Forward the host's tool I/O trace flag when it is set.
        var traceToolIo = Environment.GetEnvironmentVariable("FILER_TRACE_TOOL_IO");
        if (!string.IsNullOrEmpty(traceToolIo))
        {
            psi.Environment["FILER_TRACE_TOOL_IO"] = traceToolIo;
        }

        // Tell the child where to route plugin tool calls. Only point the child at the
        // runtime when plugins are configured — otherwise it gets no URL.
        var pluginBaseUrl = PluginMcpBaseUrl(_pluginRuntime?.IsConfigured == true, _opts.HostUrl);
        if (!string.IsNullOrEmpty(pluginBaseUrl))
        {
            psi.Environment["FILER_PLUGIN_MCP_URL"] = pluginBaseUrl;
        }

        // The plugins the caller requires for this session's subject, forwarded so the
        // child can surface a required plugin that is still mounting.
        if (requiredPlugins is { Count: > 0 })
        {
            // Each name is URI-escaped before joining, so a comma inside a name cannot split it.
            // For example, "a,b" becomes "a%2Cb".
            psi.Environment["FILER_REQUIRED_PLUGINS"] =
                EncodePluginAllowList(requiredPlugins);
        }

        if (pinnedTools is { Count: > 0 })
        {
            psi.Environment["FILER_PINNED_TOOLS"] = EncodePluginAllowList(pinnedTools);
        }

        // Without a bound folder, only the home and bundled skill roots are considered.
        ApplySkillEnvironment(
            psi.Environment,
            SkillRootsFor(boundFolderPath, FilerPaths.Home, BundledSkillsDirectory),
            skillAllowList);

        // A working folder is created for EVERY spawn, interactive sessions included.
        var workingPath = Path.Combine(sessionsPath, sessionId, "working");
        Directory.CreateDirectory(workingPath);
        psi.Environment["FILER_WORKING_PATH"] = workingPath;

        // The child discovers its session id through this env var.
        psi.Environment["FILER_SESSION_ID"] = sessionId;

        // Issue a host credential for this session; it is revoked when the session disposes.
        if (_hostCredentials is not null)
        {
            // Each session gets its own token. Revoking it on dispose stops a leftover child from
            // calling the host.
            var hostToken = _hostCredentials.Issue("agent-session", sessionId);
            psi.Environment["FILER_HOST_TOKEN"] = hostToken;
            session.OnDispose(() => _hostCredentials.Revoke(hostToken));
        }

        // The effective write-scope file for this run — foreign/off-folder paths,
        // write-only paths (with their items) and hand-off targets. Full content crosses as
        // a FILE; FILER_RUN_WRITE_SCOPE carries only the path. Removed when empty.
        await ApplyWriteScopeAsync(
            psi.Environment,
            Path.Combine(sessionsPath, sessionId),
            new RunWriteScopeFile(
                foreignWritePaths,
                writeOnlyPaths,
                writeOnlyPaths is { Count: > 0 } ? itemPaths : null,
                handOffTargets),
            ct);

        // Pass the agent folder path (if any) so the child
        // agent doesn't have to walk back up to find its config.
        if (!string.IsNullOrEmpty(agentFolderPath))
        {
            psi.Environment["FILER_AGENT_PATH"] = agentFolderPath;
        }

        // The resolved agents context crosses the process boundary as an env var.
        // Interactive sessions resolve the folder layer + session layer; Working Agents get none.
        var agentsContext = await ResolveInteractiveAgentsContextAsync(
            session.IsWorkingAgent, boundFolderPath, _agentContextResolver, ct);
        if (agentsContext != null)
        {
            psi.Environment["FILER_AGENTS_CONTEXT"] = agentsContext;
        }

        // Forward the host's guard-disabled overrides so the child skips the named rules.
        // Spawn-time snapshot — its lifetime matches the child's.
        if (disabledGuardRules is { Count: > 0 })
        {
            psi.Environment["FILER_GUARD_DISABLED_RULES"] = string.Join(",", disabledGuardRules);
        }

        // Forward the host's approval level.
        // Spawn-time snapshot — a mid-session Settings change takes effect on the next spawn.
        if (!string.IsNullOrEmpty(trustLevel))
        {
            psi.Environment["FILER_TRUST_LEVEL"] = trustLevel;
        }
        if (autoActions is { Count: > 0 })
        {
            psi.Environment["FILER_TRUST_AUTO_ACTIONS"] = string.Join(",", autoActions);
        }
        if (confirmActions is { Count: > 0 })
        {
            psi.Environment["FILER_TRUST_CONFIRM_ACTIONS"] = string.Join(",", confirmActions);
        }

        // The user's exact-command grants for this agent, as honoured against the agent's
        // settings.json.
        if (_commandAllow is not null && !string.IsNullOrEmpty(agentFolderPath))
        {
            // The agent's settings.json AllowedCommands list is passed through Honoured. Only its
            // non-empty result is forwarded.
            var deny = (await DalraDex.Mcp.WorkingAgent.DotFilerManager.ReadSettingsAsync(agentFolderPath, ct))
                .Trust.AllowedCommands;
            var honoured = _commandAllow.Honoured(agentFolderPath, deny);
            if (honoured is { Count: > 0 })
            {
                psi.Environment["FILER_ALLOWED_COMMANDS"] = string.Join(",", honoured);
            }
        }

        // Every environment variable must be set before this call, because the child reads its
        // environment only at start.
        session.Process = _guardian.StartProcessWithStartInfo(psi);

        if (session.Process == null)
            throw new InvalidOperationException($"Failed to start dalradex for session {sessionId}");

        // Pre-bind the kill policy to this manager's ProcessGuardian so the session can
        // terminate its process tree itself.
        session.TerminateTree = p => _guardian.TerminateProcessAsync(p, TimeSpan.Zero);

        session.State = AgentSessionState.Running;

        // Start stderr pump — drains the child's stderr so the OS pipe never blocks the child.
        // Every line is logged, classified by its [ERROR]/[WARN] markers.
        session.StderrPumpTask = Task.Run(() => PumpStderrAsync(session), CancellationToken.None);

        // Defensive watcher — if the child process ends without a clean shutdown, surface the
        // event as an error so anything waiting on the session sees a terminal state.
        _ = Task.Run(() => WatchProcessExitAsync(session), CancellationToken.None);

        LogSpawned(_logger, sessionId, session.Process.Id, triggerSource ?? "unknown");

        return session;
    }

    /// <summary>
    /// Trims the number of live interactive sessions down to
    /// <see cref="MaxIdleInteractiveSessions"/> by terminating the least-recently-used ones,
    /// so their dalradex children exit. Working Agent sessions are never evicted. This keeps
    /// a host that just woke up to many remembered sessions from running all of them at once.
    /// </summary>
    private async Task EvictOverflowInteractiveSessionsAsync()
    {
        // The list is computed up front from a snapshot, so removing entries inside the loop does
        // not disturb the selection.
        foreach (var old in SelectSessionsToEvict(
                     _sessions.Values, MaxIdleInteractiveSessions))
        {
            _logger.LogInformation(
                "Evicting idle interactive session {SessionId} (idle {Elapsed}s) — pool cap {Cap} reached",
                old.SessionId,
                (DateTimeOffset.UtcNow - old.LastActivityAt).TotalSeconds.ToString("F0", System.Globalization.CultureInfo.InvariantCulture),
                MaxIdleInteractiveSessions);
            // Each failure is logged and the loop moves on, so one stuck session cannot block the
            // rest.
            try
            {
                old.MarkEnded("Session ended — the interactive session pool reached its cap.");
                _sessions.TryRemove(old.SessionId, out _);
                await old.DisposeAsync();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to evict session {SessionId}", old.SessionId);
            }
        }
    }

    /// <summary>
    /// Resolves the effective agent context for an interactive session — folder layer +
    /// session layer — or null for Working Agent sessions and sessions without a folder.
    /// Internal/static so the gate stays unit-testable without a process.
    /// </summary>
    internal static async Task<string?> ResolveInteractiveAgentsContextAsync(
        bool isWorkingAgent,
        string? boundFolderPath,
        DalraDex.Mcp.WorkingAgent.AgentTree.AgentContextResolver? resolver,
        CancellationToken ct)
    {
        if (isWorkingAgent)
        {
            return null;
        }
        if (string.IsNullOrWhiteSpace(boundFolderPath))
        {
            return null;
        }
        if (resolver is null)
        {
            return null;
        }
        var resolved = await resolver.ResolveAsync(
            boundFolderPath, true, ct);
        // An empty result maps to null, which leaves FILER_AGENTS_CONTEXT unset instead of
        // exporting an empty string.
        return resolved.IsEmpty ? null : resolved.Text;
    }

    public AgentSession? TryGetSession(string sessionId)
        => _sessions.GetValueOrDefault(sessionId);

    /// <summary>
    /// Writes (or removes, for an empty file) the session's <c>write-scope.json</c> and points
    /// <c>FILER_RUN_WRITE_SCOPE</c> at it. Removing when empty keeps a restarted session from
    /// inheriting a stale scope left behind by its previous run.
    /// </summary>
    internal static async Task ApplyWriteScopeAsync(
        IDictionary<string, string?> environment,
        string sessionDir,
        RunWriteScopeFile scope,
        CancellationToken ct)
    {
        var path = Path.Combine(sessionDir, "write-scope.json");
        if (scope.IsEmpty)
        {
            // The delete runs even when no new scope is written, so a stale file from an earlier
            // run is removed.
            File.Delete(path); // no-op when absent
            return;
        }
        Directory.CreateDirectory(sessionDir);
        await File.WriteAllTextAsync(path, scope.ToJson(), ct);
        // The variable is set only when a file was written. An empty scope leaves it unset.
        environment["FILER_RUN_WRITE_SCOPE"] = path;
    }

    internal static string EncodePluginAllowList(IReadOnlyList<string> pluginAllowList)
        => string.Join(",", pluginAllowList.Select(Uri.EscapeDataString));

    /// <summary>Where the shipped skills live inside the host's output.</summary>
    internal static string BundledSkillsDirectory
        => Path.Combine(AppContext.BaseDirectory, "skills");

    internal static void ApplySkillEnvironment(
        IDictionary<string, string?> environment,
        IReadOnlyList<string> roots,
        IReadOnlyList<string>? allowList)
    {
        // No roots, or an explicitly empty allow-list, leaves the skill variables unset.
        if (roots.Count == 0 || allowList is { Count: 0 })
        {
            return;
        }
        // PathSeparator is ';' on Windows and ':' elsewhere.
        environment["FILER_SKILL_ROOTS"] = string.Join(Path.PathSeparator, roots);
        if (allowList is not null)
        {
            environment["FILER_SKILLS_ENABLED"] = EncodePluginAllowList(allowList);
        }
    }

    /// <summary>Skill lookup order for a session: the bound folder's own pack, the host-home
    /// user packs, then the shipped defaults — each existence-gated and de-duplicated.</summary>
    internal static IReadOnlyList<string> SkillRootsFor(
        string? boundFolderPath, string profileHome, string bundledDirectory)
    {
        var roots = new List<string>();
        if (!string.IsNullOrWhiteSpace(boundFolderPath))
        {
            roots.Add(Path.Combine(boundFolderPath, ".filer", "skills"));
        }
        roots.Add(Path.Combine(profileHome, "skills"));
        roots.Add(bundledDirectory);
        // Distinct keeps the first of each case-insensitive duplicate, so the folder, home,
        // bundled order holds.
        return roots.Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    internal static IReadOnlyList<string> DecodePluginAllowList(string encoded)
        => encoded.Length == 0
            ? Array.Empty<string>()
            : encoded.Split(',').Select(Uri.UnescapeDataString).ToArray();

    /// <summary>The MCP base URL to export as <c>FILER_PLUGIN_MCP_URL</c>, or null when no
    /// packaged plugin runtime is configured.</summary>
    internal static string? PluginMcpBaseUrl(bool hostRuntimeConfigured, string hostUrl)
        => hostRuntimeConfigured ? hostUrl.TrimEnd('/') + "/plugins/mcp" : null;

    /// <summary>
    /// The interactive sessions that should be terminated so at most
    /// <paramref name="cap"/> remain: Working Agents and already-ended sessions are not
    /// counted, oldest-first eviction. Pure (no IO) so it unit-tests without a
    /// process.
    /// </summary>
    internal static IReadOnlyList<AgentSession> SelectSessionsToEvict(
        IEnumerable<AgentSession> sessions, int cap)
    {
        var candidates = sessions
            .Where(s => !s.IsWorkingAgent && s.State != AgentSessionState.Ended)
            .OrderBy(s => s.LastActivityAt)
            .ToList();
        // For example, 7 live interactive sessions with a cap of 5 evict the 2 with the oldest
        // LastActivityAt. Working Agents and ended sessions are neither counted nor evicted.
        var excess = candidates.Count - cap;
        return excess > 0 ? candidates.Take(excess).ToList() : new List<AgentSession>();
    }

    /// <summary>
    /// The idle interactive sessions to shut down: Working Agents and sessions blocked on
    /// a permission decision (<c>AwaitingHitl</c> — terminating one would strand the user's
    /// prompt) are exempt, so an agent a user is actively using is never culled mid-use.
    /// Pure function (no IO) so it unit-tests without a process.
    /// </summary>
    internal static IReadOnlyList<AgentSession> SelectIdleSessionsToReclaim(
        IEnumerable<AgentSession> sessions, TimeSpan idleFor, DateTimeOffset now)
    {
        // A zero or negative timeout turns reclaiming off entirely.
        if (idleFor <= TimeSpan.Zero) return Array.Empty<AgentSession>();
        return sessions
            .Where(s => !s.IsWorkingAgent && s.State != AgentSessionState.AwaitingHitl)
            .Where(s => now - s.LastActivityAt >= idleFor)
            .ToList();
    }

    /// <summary>
    /// When the plugin tool set was last changed. Null until the first change is marked.
    /// </summary>
    public DateTimeOffset? PluginsChangedAt { get; private set; }

    public void MarkPluginsChanged() => PluginsChangedAt = DateTimeOffset.UtcNow;

    /// <summary>
    /// True when the session's child captured its tool set before the latest plugin
    /// mutation — a tool added since then is absent from its loop. Only a respawn adopts
    /// the fresh set.
    /// </summary>
    internal static bool HoldsStalePluginTools(AgentSession session, DateTimeOffset? pluginsChangedAt)
        => !session.IsWorkingAgent
           && session.State is AgentSessionState.Spawning or AgentSessionState.Running
           && pluginsChangedAt is { } changed
           && session.SpawnedAt < changed;

    /// <summary>
    /// Periodic resource cull — terminates idle interactive sessions
    /// (their processes are released, their transcripts stay on disk for resume). Returns the
    /// number reclaimed so the caller can log a sweep.
    /// </summary>
    public async Task<int> ReclaimIdleSessionsAsync()
    {
        var stale = SelectIdleSessionsToReclaim(
            _sessions.Values, _opts.IdleSessionTimeout, DateTimeOffset.UtcNow);
        var reclaimed = 0;
        foreach (var session in stale)
        {
            try
            {
                // The cast truncates, so 4.9 idle minutes logs as 4.
                var idleMinutes = (int)(DateTimeOffset.UtcNow - session.LastActivityAt).TotalMinutes;
                LogReclaimingIdle(_logger, session.SessionId, idleMinutes);
                await TerminateAsync(session.SessionId);
                reclaimed++;
            }
            catch (Exception ex)
            {
                LogReclaimIdleFailed(_logger, session.SessionId, ex);
            }
        }

        return reclaimed;
    }

    internal async Task WatchProcessExitAsync(AgentSession session)
    {
        try
        {
            await session.Process.WaitForExitAsync();
        }
        catch (OperationCanceledException) { /* expected on shutdown */ }
        catch (Exception ex)
        {
            LogWaitForExitFailed(_logger, session.SessionId, ex);
        }

        // The agent process is gone, so its pending writes are closed too.
        _pendingWrites?.CloseSession(session.SessionId);

        if (session.State == AgentSessionState.Ended) return; // clean shutdown already ran

        // Let stderr finish draining so any init error the child wrote is harvested
        // BEFORE we classify the exit. Bounded — a wedged pipe must never wedge the exit watcher.
        if (session.StderrPumpTask is { } pump)
        {
            // Waits at most 2 seconds for the stderr pump, enough for an init fatal to land in
            // InitFatalReason before classification.
            await Task.WhenAny(pump, Task.Delay(TimeSpan.FromSeconds(2)));
        }
        int? exitCode;
        try
        {
            // ExitCode throws unless the process has exited, so HasExited is checked first.
            exitCode = session.Process is { HasExited: true } process
                ? process.ExitCode
                : null;
        }
        catch (InvalidOperationException ex)
        {
            // The exit code can't be read from this Process object; report "unknown".
            LogExitCodeUnavailable(_logger, session.SessionId, ex);
            exitCode = null;
        }
        var exitCodeText = exitCode?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "unknown";

        // Snapshot readiness BEFORE marking the session Ended.
        var wasReady = session.IsReady;
        session.State = AgentSessionState.Ended;
        var initFatal = session.InitFatalReason;

        if (!wasReady)
        {
            // Only a session that never became ready is marked failed, and the harvested init
            // fatal outranks the bare exit code.
            session.SetFailed(initFatal is { } fatal
                ? $"dalradex failed to initialize: {fatal.Message} (ExitCode={exitCodeText})"
                : $"dalradex process exited before session was ready. ExitCode={exitCodeText}");
        }

        var (errorMessage, childExitCause) = ComposeChildExitError(exitCode, initFatal, wasReady);

        // The error and TurnEnd are published before the inbox and stream complete, so listeners
        // receive them before the session closes.
        session.Publish(new ErrorEvent(errorMessage) { Code = "internal" });
        _crashSink?.Emit(new DalraDex.Mcp.Errors.RemoteCrashEvent(
            Subsystem: "filer-host",
            Kind: "child-crash",
            Message: errorMessage,
            Context: new Dictionary<string, string>
            {
                ["sessionId"] = session.SessionId,
                ["exitCode"] = exitCodeText,
                ["childExitCause"] = childExitCause,
                ["sessionWasReady"] = wasReady ? "true" : "false",
            }));
        session.Publish(new TurnEndEvent());
        session.CompleteInbox();
        session.Complete();
        if (session.StderrPumpTask is { } pump2)
        {
            // A second, shorter drain catches stderr written after the first wait.
            await Task.WhenAny(pump2, Task.Delay(TimeSpan.FromSeconds(1)));
        }
        // The Process object is released here rather than disposed.
        session.ReleaseProcess();

        LogProcessEnded(_logger, session.SessionId);
    }

    public AgentSession? Get(string sessionId)
        => _sessions.TryGetValue(sessionId, out var session) ? session : null;

    public Task CancelAsync(string sessionId)
    {
        if (!_sessions.TryGetValue(sessionId, out var session)) return Task.CompletedTask;
        session.NoteCancel();
        session.EnqueueCommand(new CancelRequest());
        LogCancelled(_logger, sessionId);
        return Task.CompletedTask;
    }

    public async Task SendMessageAsync(
        string sessionId,
        string content,
        string? model = null,
        TurnToolScope? scope = null,
        // Per-turn instructions, carried on this turn's options.
        string? instructions = null,
        CancellationToken ct = default)
    {
        var session = GetOrThrow(sessionId);

        if (session.State == AgentSessionState.Ended)
            throw new InvalidOperationException($"Session {sessionId} has ended.");

        // Capture the cancel epoch before waiting for readiness so a user Cancel during the
        // warm-up window is honored after the child comes online, instead of the queued
        // message firing once WaitForReadyAsync returns.
        var cancelEpochAtStart = session.CancelEpoch;

        // The request-scoped CT is used for the readiness wait only.
        // Once readiness succeeds, command enqueue does not follow the request-scoped CT,
        // otherwise the child could stay alive while no UserMessageRequest reaches it.
        using var readyCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Fixed 90s readiness timeout.
        const int readyTimeoutSec = 90;
        // Linking to ct lets either the caller or the 90-second limit end the wait.
        readyCts.CancelAfter(TimeSpan.FromSeconds(readyTimeoutSec));

        try
        {
            await session.WaitForReadyAsync(readyCts.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Convert timeout to friendly error message for the user.
            // Root causes: remote AI endpoint unreachable, dalradex crashed, or AI still initializing.
            throw new InvalidOperationException(
                $"Session {sessionId} timed out waiting for dalradex to start. " +
                "If you selected a remote AI model, its endpoint may be unreachable — " +
                "open Settings and use \"Test connection\" to check it.");
        }

        // The child can exit during the wait, so Ended is checked again.
        if (session.State == AgentSessionState.Ended)
            throw new InvalidOperationException($"Session {sessionId} has ended.");

        // Honor a Cancel that occurred while we were waiting for init. We do NOT enqueue
        // the UserMessageRequest in that case — the user just asked to stop. Throw a typed
        // exception so callers can return a clean "cancelled before start" result.
        if (session.CancelEpoch != cancelEpochAtStart)
        {
            LogCancelledBeforeStart(_logger, sessionId);
            throw new TurnCancelledBeforeStartException(sessionId);
        }

        LogEnqueueCommand(_logger, sessionId, "user_message", content.Length);
        // Per-turn state is reset before the command is queued, so nothing from the previous turn
        // carries over.
        session.LastActivityAt = DateTimeOffset.UtcNow;
        session.LastTurnUnfulfilledReason = null;
        session.LastTurnAnswerFailedReason = null;
        session.LastTurnGuards.Clear();
        session.VersionedThisTurn.Clear();
        session.CreatedThisTurn.Clear();
        // Assign this turn's id at send.
        session.TurnId = Guid.NewGuid().ToString("N");
        session.LastTurnRerouted = null;
        session.DrainPluginWrites();
        session.DrainOutboundSends();
        // Per-turn instructions are applied even when no tool scope is given. They start from
        // default TurnOptions.
        var effectiveScope = scope?.Resolve(session.OfferedToolNames, _logger, sessionId);
        if (!string.IsNullOrWhiteSpace(instructions))
        {
            effectiveScope = (effectiveScope ?? new TurnOptions()) with { Instructions = instructions };
        }
        if (effectiveScope is not null)
        {
            LogTurnOptions(
                _logger,
                sessionId,
                effectiveScope.ToolNames is null ? "*" : effectiveScope.ToolNames.Length.ToString(System.Globalization.CultureInfo.InvariantCulture),
                effectiveScope.ToolMode ?? "-");
        }

        session.EnqueueCommand(new UserMessageRequest(content, model, effectiveScope));
    }

    public Task SendHitlResponseAsync(string sessionId, bool approved, string? reason, string? requestId = null, CancellationToken ct = default)
    {
        var session = GetOrThrow(sessionId);

        if (session.State == AgentSessionState.Ended)
            throw new InvalidOperationException($"Session {sessionId} has ended.");

        session.LastActivityAt = DateTimeOffset.UtcNow;
        session.EnqueueCommand(new HitlResponseRequest(approved, reason, requestId));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Sends a session-scoped working context update to dalradex.
    /// If the session has ended, this is a no-op (no session to update).
    /// </summary>
    public Task SendContextUpdateAsync(string sessionId, string workingPath, string[] selectedItems, CancellationToken ct = default)
    {
        var session = GetOrThrow(sessionId);

        // Unlike the message and HITL sends, this returns quietly for an ended session instead of
        // throwing.
        if (session.State == AgentSessionState.Ended)
            return Task.CompletedTask;

        // Cache the latest explorer path on the session.
        session.ExplorerPath = workingPath;
        session.EnqueueCommand(new ContextUpdateRequest(workingPath, selectedItems));
        return Task.CompletedTask;
    }

    public async Task TerminateAsync(string sessionId)
    {
        // TryRemove makes termination idempotent. A second call, or a call after eviction, returns
        // here.
        if (!_sessions.TryRemove(sessionId, out var session)) return;

        session.MarkEnded($"Session {sessionId} was terminated.");
        // Shutdown is queued before the inbox completes, so it is the last command the child
        // receives.
        session.EnqueueCommand(new ShutdownRequest());
        session.CompleteInbox();
        await session.DisposeAsync();

        LogTerminated(_logger, sessionId);
    }

    /// <summary>
    /// Pure mapping of a resolved chat route to the values the spawner passes to the child:
    /// null/empty provider → null (the runtime resolves itself); a model that
    /// is blank normalizes to null (forward the provider default). Internal so the routing
    /// contract is unit-testable without a process.
    /// </summary>
    internal static (string Provider, string? Model)? ChatRouteEnv(ResolvedChatRoute? resolved)
    {
        if (resolved is not { ProviderName: { Length: > 0 } provider })
        {
            return null;
        }

        return (provider, string.IsNullOrWhiteSpace(resolved.Value.Model) ? null : resolved.Value.Model);
    }

    private AgentSession GetOrThrow(string sessionId)
        => _sessions.GetValueOrDefault(sessionId)
           ?? throw new KeyNotFoundException($"Session not found: {sessionId}");

    public async ValueTask DisposeAsync()
    {
        // Keys are snapshotted because TerminateAsync removes entries while it runs.
        var ids = _sessions.Keys.ToList();
        await Task.WhenAll(ids.Select(TerminateAsync));
        _sessions.Clear();
        // The guardian is disposed only after every session has terminated through it.
        _guardian.Dispose();
    }

    // ── Stderr handling ───────────────────────────────────────────────────────────────────────

    private async Task PumpStderrAsync(AgentSession session)
    {
        try
        {
            var reader = session.Process!.StandardError;
            string? line;
            while ((line = await reader.ReadLineAsync()) is not null)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;

                // Only the first fatal line is kept, so later noise cannot overwrite the real
                // cause.
                if (session.InitFatalReason is null
                    && TryExtractInitFatalReason(line) is { } initFatal)
                {
                    session.InitFatalReason = initFatal;
                }

                var severity = ClassifyStderrSeverity(line);
                // Warnings raise a crash event only for kinds CrashKindFor recognizes. Every Error
                // line raises one.
                if (severity == LogLevel.Warning)
                {
                    LogStderrWarning(_logger, session.SessionId, line);
                    // Only WARN lines that CrashKindFor recognizes emit a crash event.
                    var kind = CrashKindFor(line, severity);
                    if (kind is not null)
                    {
                        _crashSink?.Emit(new DalraDex.Mcp.Errors.RemoteCrashEvent(
                            Subsystem: "dalradex", Kind: kind, Message: line,
                            Context: new Dictionary<string, string>
                            {
                                ["sessionId"] = session.SessionId,
                            }));
                    }
                }
                else if (severity == LogLevel.Error)
                {
                    LogStderrError(_logger, session.SessionId, line);
                    _crashSink?.Emit(new DalraDex.Mcp.Errors.RemoteCrashEvent(
                        Subsystem: "dalradex", Kind: "ai:stderr-error", Message: line,
                        Context: new Dictionary<string, string>
                        {
                            ["sessionId"] = session.SessionId,
                        }));
                }
                else
                {
                    LogStderrInfo(_logger, session.SessionId, line);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Expected on shutdown.
        }
        catch (Exception ex)
        {
            LogStderrPumpFailed(_logger, session.SessionId, ex);
        }
    }

    /// <summary>
    /// Harvests the fatal a dalradex child init failure writes to its stderr, so the user and ops see the real reason. Returns the
    /// exception type and message, or null when the line carries no fatal marker.
    /// </summary>
    internal static (string ExceptionType, string Message)? TryExtractInitFatalReason(string line)
    {
        // For example, "[dalradex:init] FATAL agent loop creation failed: System.IO.IOException:
        // disk full | at X.Y()" yields ("IOException", "disk full").
        var markerIndex = line.IndexOf(InitFatalMarker, StringComparison.Ordinal);
        if (markerIndex < 0) return null;

        // Strip the "agent loop creation failed:" prefix when present; otherwise
        // keep the raw tail rather than dropping the signal.
        var tail = line[(markerIndex + InitFatalMarker.Length)..].TrimStart();
        if (tail.StartsWith(InitFatalFailedPrefix, StringComparison.Ordinal))
        {
            tail = tail[InitFatalFailedPrefix.Length..].TrimStart();
        }

        if (tail.Length == 0) return ("unknown", "agent initialization failed");

        var splitIndex = tail.IndexOf(": ", StringComparison.Ordinal);
        // Requiring splitIndex > 0 rejects a tail that begins with ": ".
        if (splitIndex > 0)
        {
            var typeText = tail[..splitIndex];
            // A header counts as an exception type only if it has no space and contains
            // "Exception". This keeps ordinary "label: text" tails raw.
            if (!typeText.Contains(' ', StringComparison.Ordinal)
                && typeText.Contains("Exception", StringComparison.Ordinal))
            {
                // When there is no '.', LastIndexOf returns -1, so an unqualified type name is
                // kept whole.
                var exceptionType = typeText[(typeText.LastIndexOf('.') + 1)..];
                var message = tail[(splitIndex + 2)..].Trim();

                // Drop the stack trace appended after the first frame separator.
                var frameIndex = message.IndexOf(InitFatalFrameSeparator, StringComparison.Ordinal);
                if (frameIndex > 0) message = message[..frameIndex].TrimEnd();

                // An empty message after the header falls through to the raw tail.
                if (message.Length > 0)
                {
                    return (exceptionType, Truncate(message, InitFatalMessageMaxChars));
                }
            }
        }

        // No recognizable exception header — keep the bounded raw tail.
        return ("unknown", Truncate(tail, InitFatalMessageMaxChars));
    }

    /// <summary>
    /// Composes the user-facing error and child exit cause for a child exit. The init-fatal path is bounded
    /// by the harvested message.
    /// </summary>
    internal static (string ErrorMessage, string ChildExitCause) ComposeChildExitError(
        int? exitCode, (string ExceptionType, string Message)? initFatal, bool wasReady)
    {
        if (initFatal is { } fatal)
        {
            return (
                ComposeStartFailureMessage(initFatal, fallback: ""),
                $"init-fatal:{fatal.ExceptionType}");
        }

        if (exitCode is null) return ("AI agent process ended unexpectedly.", "exit-code-unavailable");
        // For a nonzero exit without a harvested fatal, the cause is reported as "unknown".
        if (exitCode != 0) return ($"AI agent process crashed unexpectedly (exit code {exitCode}).", "unknown");
        return ("AI agent process ended unexpectedly.", wasReady ? "clean-exit-after-ready" : "clean-exit-before-ready");
    }

    /// <summary>Composes the bounded FailedReason text shared by the UI and MCP failure paths.</summary>
    internal static string ComposeStartFailureMessage(
        (string ExceptionType, string Message)? initFatal, string? fallback)
        => initFatal is { } fatal ? $"AI agent failed to start: {fatal.Message}" : fallback;

    /// <summary>
    /// Cuts at 300 UTF-16 code units, with no ellipsis added.
    /// </summary>
    private static string Truncate(string value, int maxChars)
        => value.Length > maxChars ? value[..maxChars] : value;

    /// <summary>
    /// Classify a dalradex stderr line by well-known markers and by runtime exception text.
    /// Internal so the classifier is unit-testable without spinning up a process. Conservative
    /// defaults — anything we can't confidently mark Warning/Error stays Information.
    /// </summary>
    internal static LogLevel ClassifyStderrSeverity(string line)
    {
        // `[dalradex:WARN]` is the child's own warning tag.
        if (line.Contains("[dalradex:WARN]", StringComparison.Ordinal))
            return LogLevel.Warning;
        // [prow] and [diag] lines are intentional infrastructure visibility lines, not faults;
        // surface them as Information.
        if (line.Contains("[dalradex:prow]", StringComparison.Ordinal)
            || line.Contains("[dalradex:diag]", StringComparison.Ordinal))
            return LogLevel.Information;
        // The order decides ties. The child's WARN tag and the [prow]/[diag] tags are checked
        // first, so those lines stay Warning or Information even when they contain "Exception" or
        // "error:".
        if (line.Contains("[ERROR]", StringComparison.Ordinal)
            || line.Contains("Exception", StringComparison.Ordinal)
            || line.Contains("Unhandled", StringComparison.Ordinal)
            || HasPrefixedToken(line, "error:"))
            return LogLevel.Error;
        if (line.Contains("[dalradex:WARN]", StringComparison.Ordinal)
            || line.Contains("[WARN]", StringComparison.Ordinal)
            || line.Contains("WARNING", StringComparison.Ordinal)
            || HasPrefixedToken(line, "warn:"))
            return LogLevel.Warning;
        return LogLevel.Information;
    }

    /// <summary>Map a classified stderr severity to the matched crash kind. ERROR lines mark
    /// runtime exceptions → `ai:stderr-error`; WARN lines that surface a model-call
    /// failure → `ai:model-call-warn`. All other severities and all other
    /// WARN lines return null.</summary>
    internal static string? CrashKindFor(string line, LogLevel level) => level switch
    {
        LogLevel.Error => "ai:stderr-error",
        LogLevel.Warning when line.Contains("[dalradex:WARN] model call", StringComparison.Ordinal) => "ai:model-call-warn",
        _ => null,
    };

    /// <summary>
    /// True if the line carries <paramref name="token"/> (case-insensitive) at the very start,
    /// or, at its first occurrence, right after whitespace (e.g. "[dalradex:prow] error: trigger …").
    /// </summary>
    private static bool HasPrefixedToken(string line, string token)
    {
        // Only the first match is checked. "xerror: a error: b" returns false even though the
        // second "error:" follows a space.
        if (line.StartsWith(token, StringComparison.OrdinalIgnoreCase)) return true;
        var i = line.IndexOf(token, StringComparison.OrdinalIgnoreCase);
        return i > 0 && char.IsWhiteSpace(line[i - 1]);
    }

    [LoggerMessage(Level = LogLevel.Information, Message = "dalradex stderr [{SessionId}]: {Line}")]
    private static partial void LogStderrInfo(ILogger logger, string sessionId, string line);

    [LoggerMessage(Level = LogLevel.Warning, Message = "dalradex stderr [{SessionId}]: {Line}")]
    private static partial void LogStderrWarning(ILogger logger, string sessionId, string line);

    [LoggerMessage(Level = LogLevel.Error, Message = "dalradex stderr [{SessionId}]: {Line}")]
    private static partial void LogStderrError(ILogger logger, string sessionId, string line);

    [LoggerMessage(Level = LogLevel.Information, Message = "dalradex spawned for session {SessionId} (pid={Pid}, trigger={TriggerSource})")]
    private static partial void LogSpawned(ILogger logger, string sessionId, int pid, string triggerSource);

    [LoggerMessage(Level = LogLevel.Information, Message = "dalradex process ended for session {SessionId}")]
    private static partial void LogProcessEnded(ILogger logger, string sessionId);

    [LoggerMessage(Level = LogLevel.Information, Message = "Session terminated: {SessionId}")]
    private static partial void LogTerminated(ILogger logger, string sessionId);

    [LoggerMessage(Level = LogLevel.Information, Message = "Reclaiming idle session {SessionId} (idle {IdleMinutes}m) — releasing its agent process")]
    private static partial void LogReclaimingIdle(ILogger logger, string sessionId, int idleMinutes);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Failed to reclaim idle session {SessionId}")]
    private static partial void LogReclaimIdleFailed(ILogger logger, string sessionId, Exception ex);

    [LoggerMessage(Level = LogLevel.Information, Message = "Session cancelled: {SessionId}")]
    private static partial void LogCancelled(ILogger logger, string sessionId);

    [LoggerMessage(Level = LogLevel.Information, Message = "Session {SessionId}: stopped before the agent was ready - the message was not sent")]
    private static partial void LogCancelledBeforeStart(ILogger logger, string sessionId);

    [LoggerMessage(Level = LogLevel.Information, Message = "Dev mode CLI source path configured: {CliPath}")]
    private static partial void LogCliSourcePath(ILogger logger, string cliPath);

    [LoggerMessage(Level = LogLevel.Information, Message = "Enqueued {CommandType} to session {SessionId} ({Length} chars)")]
    private static partial void LogEnqueueCommand(ILogger logger, string sessionId, string commandType, int length);

    [LoggerMessage(Level = LogLevel.Information, Message = "Session {SessionId}: this turn runs with per-turn options (tools={Tools}, mode={Mode})")]
    private static partial void LogTurnOptions(ILogger logger, string sessionId, string tools, string mode);

    [LoggerMessage(Level = LogLevel.Warning, Message = "WaitForExitAsync failed for session {SessionId}")]
    private static partial void LogWaitForExitFailed(ILogger logger, string sessionId, Exception ex);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Exit code unavailable for session {SessionId} — reporting it as unknown")]
    private static partial void LogExitCodeUnavailable(ILogger logger, string sessionId, Exception ex);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Stderr pump failed for session {SessionId}")]
    private static partial void LogStderrPumpFailed(ILogger logger, string sessionId, Exception ex);

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
    };
}
