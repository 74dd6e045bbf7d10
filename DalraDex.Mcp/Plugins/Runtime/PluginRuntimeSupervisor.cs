using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using DesktopHost.Processes;
using DalraDex.Mcp.Endpoints;
using DalraDex.Mcp.Hosting;
using DalraDex.Mcp.Sessions;
using DalraDex.Mcp.Versions;
using DalraDex.Mcp.WorkingAgent.Pipeline;
using DalraDex.Rag;
using DalraDex.Rag.Processes;
using DalraDex.Rag.Services;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ChildProcessGuard;

namespace DalraDex.Mcp.Plugins.Runtime;

/// <summary>
/// Supervises the one plugin runtime process: launches it, holds the JSON-RPC session over its
/// pipes, and relays tool calls, commands, settings and events to it.
/// <para>
/// The process lives under a <see cref="ProcessSupervisor"/> (crash-restart). Each start binds
/// a fresh client and waits for the runtime's <c>runtime/ready</c> or
/// <see cref="PluginRuntimeOptions.ReadyTimeout"/>; on a timeout the process is left running and
/// <see cref="Snapshot"/> says the boot has not answered rather than hanging the host.
/// </para>
/// </summary>
public sealed partial class PluginRuntimeSupervisor : IHostedService, IAsyncDisposable, IInstallablePluginCatalog
{
    /// <summary>
    /// Web defaults: camelCase names, matched case-insensitively when reading the catalog.
    /// </summary>
    private static readonly JsonSerializerOptions CatalogJson =
        new(JsonSerializerDefaults.Web);

    private readonly PluginRuntimeOptions _opts;
    private readonly string _hostUrl;
    private readonly ILogger<PluginRuntimeSupervisor> _logger;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ProcessSupervisor _supervisor;
    private readonly PluginSettingsStore _settings;

    // Everything a request reads lives behind one lock, swapped as a unit on each process start,
    // so a caller never pairs the client of one process with the readiness or the boot error of
    // another.
    private readonly object _stateLock = new();
    private JsonRpcStdioClient? _client;
    private TaskCompletionSource<bool> _ready = NewReady();
    private IReadOnlyList<string> _plugins = [];
    private string? _readyError;

    // The tool projection, fetched once per connection; the supervisor resets it on a process
    // start (the new process is a new connection).
    private Task<IReadOnlyList<PluginRuntimeTool>>? _tools;
    /// <summary>
    /// The connection the cached list came from. It is compared by reference, so a restarted
    /// process always triggers a new fetch.
    /// </summary>
    private JsonRpcStdioClient? _toolsClient;

    /// <summary>Published for each <c>notifications/&lt;name&gt;</c> the runtime emits. Never
    /// replayed — a subscriber sees what the runtime emits after it subscribed.</summary>
    public FanOutBus<PluginRuntimeNotification> Notifications { get; } = new();

    /// <summary>Live tool calls by callId, kept while the call runs, so a writes/announce or
    /// writes/prepare from the runtime can be attributed to that call's session. Entries die
    /// with EndCall.</summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, PluginToolCall>
        _activeCalls = new(StringComparer.Ordinal);

    public PluginSettingsStore Settings => _settings;

    /// <summary>How many tools/list round-trips went to the runtime (test seam: a tool_search
    /// repeat streak must not grow it).</summary>
    public int ToolListRoundTrips { get; private set; }

    /// <summary>
    /// The builtin-plugin capability index, fed from the runtime's <c>plugins/list</c>. Optional
    /// (null in tests that construct the supervisor directly).
    /// </summary>
    private readonly PluginCapabilityIndex? _capabilityIndex;

    /// <summary>
    /// The host's pending-write journal that announced plugin writes are registered with.
    /// Optional (null in tests that build the supervisor directly).
    /// </summary>
    private readonly PendingWriteRegistry? _pendingWrites;

    /// <summary>
    /// Keeps the version a plugin write would replace before the plugin changes it. Optional
    /// (null in tests that build the supervisor directly).
    /// </summary>
    private readonly FileVersionService? _versions;

    /// <summary>
    /// Issues the runtime's per-process host credential. Optional (null in tests that build the
    /// supervisor directly).
    /// </summary>
    private readonly HostCredentials? _hostCredentials;
    /// <summary>
    /// Issued on the first command resolve and reused by later starts until StopAsync revokes and
    /// clears it.
    /// </summary>
    private string? _runtimeCredential;

    private bool _disposed;

    public PluginRuntimeSupervisor(
        IOptions<PluginRuntimeOptions> opts,
        IOptions<AgentProcessOptions> agentOpts,
        ILoggerFactory loggerFactory,
        PluginSettingsStore? settings = null,
        PluginCapabilityIndex? capabilityIndex = null,
        PendingWriteRegistry? pendingWrites = null,
        FileVersionService? versions = null,
        HostCredentials? hostCredentials = null,
        ProcessGuardian? guardian = null)
    {
        _hostCredentials = hostCredentials;
        _versions = versions;
        _opts = opts.Value;
        _hostUrl = agentOpts.Value.HostUrl;
        _loggerFactory = loggerFactory;
        _logger = loggerFactory.CreateLogger<PluginRuntimeSupervisor>();
        // Without an injected store, settings live under FilerPaths.Home.
        _settings = settings ?? new PluginSettingsStore(
            FilerPaths.Home, null, loggerFactory.CreateLogger<PluginSettingsStore>());
        _capabilityIndex = capabilityIndex;
        _pendingWrites = pendingWrites;
        // The supervisor itself applies no ready timeout. BindAsync applies
        // PluginRuntimeOptions.ReadyTimeout and resolves on expiry instead of throwing.
        _supervisor = new ProcessSupervisor(new ProcessSupervisorOptions
        {
            Name = "plugin-runtime",
            Command = ResolveCommand,
            Ready = (process, ct) => BindAsync(process, ct),
            ReadyTimeout = null,
            Guardian = guardian,
            Logger = loggerFactory.CreateLogger<ProcessSupervisor>(),
        });
    }

    /// <summary>
    /// Restarts the runtime so plugins move without an app restart; the host forgets which
    /// plugins the old process had loaded until the new one says.
    /// </summary>
    public Task ReloadAsync(CancellationToken ct)
    {
        // Reloading an unconfigured runtime does nothing and is not an error.
        if (!IsConfigured)
        {
            return Task.CompletedTask;
        }
        // The restart runs BindAsync again, which empties _plugins and the tool cache before the
        // new process reports.
        return _supervisor.RestartAsync(ct);
    }

    /// <summary>
    /// Per-plugin capability metadata from the runtime (<c>plugins/list</c>): the capabilities,
    /// tool ids and hooks each plugin declares.
    /// </summary>
    public async Task<IReadOnlyList<PluginCapabilitySummary>> ListPluginsAsync(CancellationToken ct)
    {
        // Waits for readiness first. It throws InvalidOperationException when the runtime is
        // unconfigured, failed to load, or has no client.
        var client = await RequireReadyClientAsync(ct);
        return await ListPluginsAsync(client, ct);
    }

    /// <summary>
    /// The installable-plugin catalog from the runtime (<c>catalog/list</c>); an answer without
    /// a plugin list reads as empty.
    /// </summary>
    public async Task<IReadOnlyList<InstallablePlugin>> ListInstallableAsync(CancellationToken ct)
    {
        var client = await RequireReadyClientAsync(ct);
        var result = await client.RequestAsync("catalog/list", null, ct);
        var node = result?["plugins"];
        // A missing or JSON-null "plugins" field gives an empty list. A non-array value makes
        // Deserialize throw JsonException.
        var plugins = node is null
            ? null
            : node.Deserialize<List<InstallablePlugin>>(CatalogJson);
        return plugins ?? new List<InstallablePlugin>();
    }

    private static async Task<IReadOnlyList<PluginCapabilitySummary>> ListPluginsAsync(
        JsonRpcStdioClient client, CancellationToken ct)
    {
        var result = await client.RequestAsync("plugins/list", null, ct);
        var parsed = new List<PluginCapabilitySummary>();
        // Non-object entries and entries without a name are skipped. Empty strings are dropped
        // from capabilities, toolIds and hooks.
        if (result?["plugins"] is JsonArray plugins)
        {
            foreach (var node in plugins)
            {
                if (node is not JsonObject obj)
                {
                    continue;
                }
                // GetValue<string> throws on a non-string name or list entry, so one malformed
                // entry fails the whole list.
                var name = obj["name"]?.GetValue<string>() ?? "";
                if (name.Length == 0)
                {
                    continue;
                }
                parsed.Add(new PluginCapabilitySummary(
                    name,
                    obj["capabilities"] is JsonArray caps
                        ? [.. caps.Select(x => x?.GetValue<string>() ?? "").Where(x => x.Length > 0)]
                        : [],
                    obj["toolIds"] is JsonArray ids
                        ? [.. ids.Select(x => x?.GetValue<string>() ?? "").Where(x => x.Length > 0)]
                        : [],
                    obj["hooks"] is JsonArray hooks
                        ? [.. hooks.Select(x => x?.GetValue<string>() ?? "").Where(x => x.Length > 0)]
                        : []));
            }
        }
        return parsed;
    }

    /// <summary>Whether a plugin-runtime command is configured (tests and endpoints can branch on it).</summary>
    public bool IsConfigured => !string.IsNullOrWhiteSpace(_opts.Command);

    public PluginRuntimeSnapshot Snapshot()
    {
        lock (_stateLock)
        {
            // The supervisor's state name in lower case, e.g. Running gives "running";
            // "unconfigured" when no command is set.
            var procState = IsConfigured ? _supervisor.State.ToString().ToLowerInvariant() : "unconfigured";
            // Ready needs both a Running process and this process's boot completed with true. A
            // timed-out or failed boot reads as not ready even while the process runs. The boot
            // error takes precedence over the supervisor's last error.
            return new PluginRuntimeSnapshot(
                procState,
                _opts.Command,
                _supervisor.Pid,
                _supervisor.Restarts,
                _supervisor.State == ProcessState.Running && _ready.Task.IsCompletedSuccessfully
                    && _ready.Task.Result,
                _plugins,
                _readyError ?? _supervisor.LastError,
                ToolListRoundTrips,
                _supervisor.UnexpectedExits);
        }
    }

    /// <summary>
    /// Launches the plugin runtime when a command is configured and returns when it has answered or the
    /// first boot timed out (leaving the process running — <see cref="Snapshot"/> reports
    /// the boot's outcome rather than hanging the host that fired it).
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken)
    {
        // The index is emptied explicitly, so capability lookups see no plugins when no runtime
        // will run.
        if (!IsConfigured)
        {
            LogUnconfigured(_logger);
            _capabilityIndex?.ReplaceAll([]);
            return Task.CompletedTask;
        }
        return _supervisor.StartAsync(cancellationToken);
    }

    /// <summary>
    /// Asks the runtime to shut down over the connection, then stops the process under the
    /// supervisor with the usual graceful→kill window.
    /// </summary>
    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // Revoked before anything else. Clearing it makes the next start issue a fresh credential
        // instead of reusing this one.
        _hostCredentials?.Revoke(_runtimeCredential);
        _runtimeCredential = null;
        var client = _client;
        if (client is not null)
        {
            try
            {
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                // At most 5 s for the shutdown answer. A runtime that never replies only costs
                // this wait; the supervisor stop below still runs.
                cts.CancelAfter(TimeSpan.FromSeconds(5));
                await client.RequestAsync("runtime/shutdown", null, cts.Token);
            }
            catch (Exception ex) when (
                ex is JsonRpcException or IOException or OperationCanceledException)
            {
                LogShutdownRequestFailed(_logger, ex);
            }
        }
        await _supervisor.StopAsync(cancellationToken);
    }

    /// <summary>
    /// Resolves once the runtime has reported <c>runtime/ready</c> for the current process.
    /// Returns false when the boot timed out or the runtime reported an error; the caller
    /// surfaces that.
    /// </summary>
    public async Task<bool> WaitReadyAsync(CancellationToken ct)
    {
        Task<bool> readyTask;
        lock (_stateLock)
        {
            // Read under the lock so the wait is tied to one process's boot. A restart after this
            // swaps _ready, but this caller keeps awaiting the task it read.
            readyTask = _ready.Task;
        }
        // ct cancels only this caller's wait, never the boot itself.
        return await readyTask.WaitAsync(ct);
    }

    /// <summary>
    /// The runtime's tools as model-facing specs (<c>tools/list</c>).
    /// Fetched once per connection and shared afterwards (see the field's note):
    /// a failed fetch is not cached. Throws when the runtime is unconfigured or failed to load.
    /// </summary>
    public async Task<IReadOnlyList<PluginRuntimeTool>> ListToolsAsync(CancellationToken ct)
    {
        var client = await RequireReadyClientAsync(ct);
        Task<IReadOnlyList<PluginRuntimeTool>> fetch;
        lock (_stateLock)
        {
            // A list fetched on another connection belongs to another process.
            if (_tools is null || !ReferenceEquals(_toolsClient, client))
            {
                // The fetch starts under the lock, so concurrent callers on one connection share a
                // single tools/list round-trip.
                _tools = FetchToolsAsync(client);
                _toolsClient = client;
            }
            fetch = _tools;
        }
        try
        {
            return await fetch.WaitAsync(ct);
        }
        catch when (fetch.IsFaulted)
        {
            // Only a faulted fetch is dropped. A caller whose own wait was cancelled leaves the
            // shared fetch cached.
            lock (_stateLock)
            {
                // Cleared only if the cache still holds this fetch, so a newer fetch started
                // meanwhile is kept.
                if (ReferenceEquals(_tools, fetch))
                {
                    _tools = null;
                    _toolsClient = null;
                }
            }
            throw;
        }
    }

    /// <summary>
    /// Forces the next <see cref="ListToolsAsync"/> to round-trip: the runtime changed its tool
    /// set on the same connection.
    /// </summary>
    public void InvalidateToolCache()
    {
        lock (_stateLock)
        {
            _tools = null;
            _toolsClient = null;
        }
    }

    private async Task<IReadOnlyList<PluginRuntimeTool>> FetchToolsAsync(JsonRpcStdioClient client)
    {
        lock (_stateLock)
        {
            // Counts actual round-trips, not ListToolsAsync calls; a cache hit leaves it
            // unchanged.
            ToolListRoundTrips++;
        }
        // Not tied to any caller's token: one caller's cancellation must not fail a fetch other
        // callers share.
        var result = await client.RequestAsync("tools/list", null, CancellationToken.None);
        return ParseToolList(result);
    }

    /// <summary>
    /// tools/list result → tools. A spec without <c>id</c> gets it from its name
    /// (<c>&lt;plugin&gt;.&lt;id&gt;</c>); absent annotations stay null. Internal for tests.
    /// </summary>
    internal static IReadOnlyList<PluginRuntimeTool> ParseToolList(JsonNode? result)
    {
        var parsed = new List<PluginRuntimeTool>();
        if (result?["tools"] is JsonArray specs)
        {
            foreach (var node in specs)
            {
                if (node is not JsonObject spec)
                {
                    continue;
                }
                var name = spec["name"]?.GetValue<string>() ?? "";
                var plugin = spec["plugin"]?.GetValue<string>() ?? "";
                // An explicit id, even an empty one, wins. Example: plugin "git", name
                // "git.status" gives id "status"; name "status" stays "status".
                var id = (string?)spec["id"];
                if (id is null)
                {
                    // Plugin tool names are "<plugin>.<id>"; a name without the plugin prefix
                    // is its own id.
                    id = name.StartsWith(plugin + ".", StringComparison.Ordinal)
                        ? name[(plugin.Length + 1)..]
                        : name;
                }
                // Schema and annotations are deep-cloned off the response tree. fileExtensions
                // keeps empty entries, and fileExtensions and targetArguments stay null when
                // absent, not empty.
                parsed.Add(new PluginRuntimeTool(
                    name,
                    id,
                    plugin,
                    (string?)spec["description"],
                    spec["inputSchema"]?.DeepClone(),
                    spec["fileExtensions"] is JsonArray extensions
                        ? extensions.Select(x => x?.GetValue<string>() ?? "").ToArray()
                        : null,
                    spec["annotations"] is JsonObject annotations
                        ? (JsonObject)annotations.DeepClone()
                        : null,
                    spec["targetArguments"] is JsonArray targeting
                        ? [.. targeting.Select(x => x?.GetValue<string>() ?? "").Where(x => x.Length > 0)]
                        : null));
            }
        }
        return parsed;
    }

    /// <summary>
    /// tools/call on the runtime. With a <paramref name="call"/> the call registers as active for
    /// its duration, so writes the runtime announces or prepares mid-call are attributed to it
    /// (<see cref="BeginCall"/>).
    /// </summary>
    public async Task<JsonNode?> CallToolAsync(
        string toolName,
        JsonNode? arguments,
        string? folderPath,
        string? channelId,
        CancellationToken ct,
        PluginToolCall? call = null)
    {
        var client = await RequireReadyClientAsync(ct);
        if (call is not null)
        {
            // Registered only once the client is ready and before the request is sent, so
            // announce/prepare messages arriving mid-call find it. The finally unregisters it even
            // on failure or cancellation.
            BeginCall(call);
        }
        try
        {
            return await client.RequestAsync(
                "tools/call",
                new JsonObject
                {
                    ["tool_name"] = toolName,
                    ["arguments"] = arguments?.DeepClone(),
                    ["folderPath"] = folderPath,
                    ["channelId"] = channelId,
                    ["callId"] = call?.CallId,
                },
                ct);
        }
        finally
        {
            if (call is not null)
            {
                EndCall(call);
            }
        }
    }

    /// <summary>Registers a live tool call for writes/announce attribution.</summary>
    internal void BeginCall(PluginToolCall call) => _activeCalls[call.CallId] = call;

    /// <summary>Drops the call and closes its pending announcements.</summary>
    internal void EndCall(PluginToolCall call)
    {
        // The pending announcements are closed even when the call was not registered.
        _activeCalls.TryRemove(call.CallId, out _);
        _pendingWrites?.CloseCall(call.SessionId, call.CallId);
    }

    /// <summary>A write the runtime announced mid-call: recorded on the call's session and
    /// registered with the pending-write journal. An announcement for an unknown call is
    /// ignored.</summary>
    internal bool TryRegisterAnnouncedWrite(JsonNode? @params)
    {
        var callId = (string?)@params?["callId"];
        var announcedPath = (string?)@params?["path"];
        // A missing callId or path returns false without a log line.
        if (string.IsNullOrEmpty(callId) || string.IsNullOrEmpty(announcedPath))
        {
            return false;
        }
        if (!_activeCalls.TryGetValue(callId, out var call))
        {
            LogWriteAnnounceUnmatched(_logger, announcedPath, callId);
            return false;
        }
        // Only "changed", in any case, counts as Changed. Any other kind, or none, counts as
        // Created.
        var changeKind = string.Equals(
                (string?)@params?["kind"], "changed", StringComparison.OrdinalIgnoreCase)
            ? FsChangeKind.Changed
            : FsChangeKind.Created;
        // Recorded on the session and on the call before the journal check. Without a journal the
        // write is still tracked on the call, though the method returns false.
        call.Session?.RecordPluginWrite(new FsWriteEffect(announcedPath, changeKind));

        call.Written.Enqueue(announcedPath);
        if (_pendingWrites is null)
        {
            LogWriteAnnounceUnmatched(_logger, announcedPath, callId);
            return false;
        }
        var change = new FsWriteEffect(announcedPath, changeKind);
        _pendingWrites.Register(
            change,
            call.SessionId,
            null,
            call.Chain?.Depth ?? 0,
            call.Chain?.RootAgentId,
            call.Chain?.StartedAtUtc,
            call.CallId,
            AgentEndpoints.LineageFor(call.Chain, announcedPath),
            call.Chain?.Lineage?.ItemFor(announcedPath));
        LogWriteAnnounced(_logger, announcedPath, changeKind, call.SessionId);
        return true;
    }

    [LoggerMessage(Level = LogLevel.Debug,
        Message = "plugin write announced: {Path} ({Kind}) registered for session {SessionId}")]
    private static partial void LogWriteAnnounced(
        ILogger logger, string path, FsChangeKind kind, string sessionId);

    [LoggerMessage(Level = LogLevel.Debug,
        Message = "plugin write announced for an unknown call: {Path} (callId {CallId}) — not attributed")]
    private static partial void LogWriteAnnounceUnmatched(ILogger logger, string path, string callId);

    /// <summary>
    /// executeCommand on a plugin's `cmd:` entry — the palette passthrough. Returns the
    /// command's own result object (typically `{markdown: ...}`); rejects with the command's
    /// error.
    /// </summary>
    public async Task<JsonNode?> ExecuteCommandAsync(
        string plugin,
        string commandId,
        JsonNode? args,
        CancellationToken ct)
    {
        var client = await RequireReadyClientAsync(ct);
        return await client.RequestAsync(
            "commands/execute",
            new JsonObject
            {
                ["plugin"] = plugin,
                ["commandId"] = commandId,
                ["args"] = args?.DeepClone(),
            },
            ct);
    }

    /// <summary>
    /// A plugin-management method relayed verbatim (<c>manager/...</c>) — the runtime owns the
    /// plugin manager, so the host is a pass-through. Returns the runtime's result object;
    /// rejects with its error.
    /// </summary>
    public async Task<JsonNode?> ManagerRequestAsync(
        string method,
        JsonObject parameters,
        CancellationToken ct)
    {
        // Non-manager methods are refused before waiting for readiness, and ArgumentException is
        // never resent by PluginManagerJobs.
        if (!method.StartsWith("manager/", StringComparison.Ordinal))
        {
            throw new ArgumentException($"not a plugin manager method: {method}", nameof(method));
        }
        var client = await RequireReadyClientAsync(ct);
        return await client.RequestAsync(method, parameters, ct);
    }

    /// <summary>
    /// Runs a plugin setting's action (<c>settings/action</c>). Rejects with the action's error.
    /// </summary>
    public async Task<JsonNode?> ExecuteSettingActionAsync(
        string plugin, string settingKey, CancellationToken ct)
    {
        var client = await RequireReadyClientAsync(ct);
        return await client.RequestAsync(
            "settings/action",
            new JsonObject { ["plugin"] = plugin, ["settingKey"] = settingKey },
            ct);
    }

    /// <summary>
    /// Writes ONE setting into the host-owned store (a plain value, or a secret) and pushes the
    /// updated snapshot plus an <c>onPluginSettingsChanged</c> event to the runtime when one is
    /// running.
    /// </summary>
    public async Task SetSettingAsync(string key, JsonNode? value, bool secret, CancellationToken ct)
    {
        if (secret)
        {
            // A secret must be a JSON string. A number or null is rejected and nothing is stored.
            if (value is not JsonValue sv || !sv.TryGetValue<string>(out var s))
            {
                throw new ArgumentException("a secret value must be a string");
            }
            _settings.SetSecret(key, s);
        }
        else
        {
            _settings.Set(key, value);
        }
        LogSettingWrite(_logger, secret ? "PUT settings (secret)" : "PUT settings", key);
        // The store write already happened and a failed push does not undo it. The event never
        // carries a secret's value, and oldValue is always null.
        await RefreshRunningRuntimeAsync(
            "onPluginSettingsChanged",
            new JsonObject
            {
                ["key"] = key,
                ["oldValue"] = null,
                ["newValue"] = secret ? null : value?.DeepClone(),
            },
            ct);
    }

    /// <summary>
    /// Removes every stored setting key a plugin declares and pushes the updated snapshot — the
    /// UI delete path.
    /// </summary>
    public async Task DeleteSettingsForPluginAsync(string plugin, CancellationToken ct)
    {
        // Deleting pushes only the snapshot, with no settings event.
        var removed = _settings.DeleteForPlugin(plugin);
        LogSettingsDeleted(_logger, plugin, removed);
        await RefreshRunningRuntimeAsync(null, null, ct);
    }

    /// <summary>
    /// Sends the runtime a fresh settings snapshot — and the settings event a change
    /// warrants, given as an event name plus payload (e.g. <c>onPluginSettingsChanged</c>) —
    /// when a runtime is running. Snapshot first, then the event. Best-effort: a delivery
    /// failure is logged and the next successful one carries the full state anyway.
    /// </summary>
    private async Task RefreshRunningRuntimeAsync(
        string? eventName, JsonObject? payload, CancellationToken ct)
    {
        if (!IsConfigured)
        {
            return;
        }
        // Unconfigured, the store write stands alone. The next BindAsync pushes a full snapshot
        // anyway once a runtime loads.
        try
        {
            // Bounded: the runtime may have just exited, and this must not hang the
            // settings mutation that triggered it.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(5));
            // A boot that failed or timed out gets no push; the next successful bind sends the
            // full state.
            if (!await WaitReadyAsync(cts.Token))
            {
                return;
            }
            var client = _client;
            if (client is null)
            {
                return;
            }
            // Snapshot before event, so a plugin handling the event already reads the new value.
            await PushSettingsSnapshotAsync(client);
            if (eventName is not null)
            {
                await client.RequestAsync(
                    "events/emit", EmitParams(eventName, payload, null), cts.Token);
            }
        }
        catch (Exception ex) when (
            ex is IOException or ObjectDisposedException or JsonRpcException or InvalidOperationException
                or OperationCanceledException && !ct.IsCancellationRequested)
        {
            // The && applies to the whole type pattern. Once the caller's ct is cancelled, even an
            // IOException propagates, and only the 5 s timeout's cancellation is swallowed.
            LogSnapshotFailed(_logger, ex);
        }
    }

    /// <summary>
    /// Sends the runtime the current setting values and resolved secrets
    /// (settings/snapshot). Best-effort: a failure is logged and the next successful send
    /// replaces the whole state anyway.
    /// </summary>
    private async Task PushSettingsSnapshotAsync(JsonRpcStdioClient client)
    {
        try
        {
            var (values, secrets) = _settings.Snapshot();
            // A notification: no reply is awaited. The timeout of the triggering mutation does not
            // cancel the send.
            await client.NotifyAsync(
                "settings/snapshot",
                new JsonObject { ["values"] = values, ["secrets"] = secrets },
                CancellationToken.None);
            // Only counts are logged; the snapshot itself carries resolved secrets.
            LogSnapshotPushed(_logger, values.Count, secrets.Count);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or OperationCanceledException)
        {
            LogSnapshotFailed(_logger, ex);
        }
    }

    /// <summary>
    /// Data rows the runtime holds for the plugins' views (<c>viewData/list</c>), served on
    /// demand. Rejects when the runtime is not running or failed to load.
    /// </summary>
    public async Task<JsonObject> GetViewDataAsync(CancellationToken ct)
    {
        var client = await RequireReadyClientAsync(ct);
        var viewResult = await client.RequestAsync("viewData/list", null, ct);
        // Missing or non-object "data" gives an empty object. The result is a copy detached from
        // the response.
        var data = viewResult?["data"]?.DeepClone() as JsonObject ?? [];
        return data;
    }

    /// <summary>
    /// Delivers a host event to the runtime (events/emit) and returns its summary.
    /// <paramref name="plugins"/> null delivers to every running plugin.
    /// </summary>
    public async Task<JsonNode?> EmitEventAsync(
        string eventName, JsonNode? payload, IReadOnlyList<string>? plugins, CancellationToken ct)
    {
        var client = await RequireReadyClientAsync(ct);
        return await client.RequestAsync("events/emit", EmitParams(eventName, payload, plugins), ct);
    }

    /// <summary>
    /// The events/emit request body, with the runtime's optional `plugins` filter (omitted
    /// when null — "all plugins").
    /// </summary>
    internal static JsonObject EmitParams(
        string eventName, JsonNode? payload, IReadOnlyList<string>? plugins)
    {
        var result = new JsonObject
        {
            ["event"] = eventName,
            ["payload"] = payload?.DeepClone(),
        };
        if (plugins is not null)
        {
            // An empty list still sends an empty array; only null omits the field.
            result["plugins"] = new JsonArray(
                plugins.Select(n => (JsonNode?)JsonValue.Create(n)).ToArray());
        }
        return result;
    }

    private async Task<JsonRpcStdioClient> RequireReadyClientAsync(CancellationToken ct)
    {
        if (!IsConfigured)
        {
            throw new InvalidOperationException(
                $"the plugin runtime is not configured (FILER_PLUGIN_RUNTIME_CMD is empty)");
        }
        var ready = await WaitReadyAsync(ct);
        if (!ready)
        {
            // The message carries the boot error, e.g. the ready timeout text set in BindAsync.
            throw new InvalidOperationException(
                $"the plugin runtime failed to load: {_readyError ?? "unknown"}");
        }
        return _client ?? throw new InvalidOperationException("the plugin runtime is not running");
    }

    private SupervisedCommand? ResolveCommand()
    {
        // A null, blank or unsplittable command yields no tokens, and null is returned.
        var tokens = SplitCommandLine(_opts.Command ?? "");
        if (tokens.Count == 0)
        {
            return null;
        }
        // Each passthrough below is copied only when the host has the variable set to a non-empty
        // value.
        var env = SupervisedCommand.SafeEnvironment();
        // An Electron exec path must enter its node role, which dispatches on
        // ELECTRON_RUN_AS_NODE — pass it through when set rather than widening
        // the SafeEnvironment contract.
        var runAsNode = Environment.GetEnvironmentVariable("ELECTRON_RUN_AS_NODE");
        if (runAsNode is { Length: > 0 })
        {
            env["ELECTRON_RUN_AS_NODE"] = runAsNode;
        }
        env["FILER_HOME"] = FilerPaths.Home;
        env["FILER_HOST_URL"] = _hostUrl;
        // FILER_APP_VERSION is left out when no installed version can be read.
        var appVersion = InstalledComponents.ReadVersions(FilerPaths.Home, _logger).AppVersion;
        if (appVersion is not null)
        {
            env["FILER_APP_VERSION"] = appVersion;
        }
        // One credential per runtime process; StopAsync revokes it.
        if (_hostCredentials is not null)
        {
            env["FILER_HOST_TOKEN"] = _runtimeCredential
                ??= _hostCredentials.Issue("plugin-runtime", null);
        }
        // Dev mode: the host only marks the mode and passes the plugin source directory through.
        if (_opts.DevMode)
        {
            env["FILER_PLUGIN_RUNTIME_DEV"] = "1";
            var submodule = Environment.GetEnvironmentVariable("FILER_PLUGIN_SUBMODULE_DIR");
            if (submodule is { Length: > 0 })
            {
                env["FILER_PLUGIN_SUBMODULE_DIR"] = submodule;
            }
        }
        var doNotTrack = Environment.GetEnvironmentVariable("DO_NOT_TRACK");
        if (doNotTrack is { Length: > 0 })
        {
            env["DO_NOT_TRACK"] = doNotTrack;
        }
        return new(tokens[0], tokens.Skip(1).ToArray(), env);
    }

    /// <summary>
    /// The per-process ready sequence: binds a fresh client to the new process's pipes,
    /// waits for the runtime's <c>runtime/ready</c> or the boot timeout, pushes the
    /// settings snapshot, and rebuilds the capability index. Runs inside
    /// <see cref="ProcessSupervisor"/>'s start.
    /// </summary>
    private async Task BindAsync(Process process, CancellationToken ct)
    {
        // Captured before the swap, so the old client is disposed only after the new one is
        // published.
        var previous = _client;
        var client = new JsonRpcStdioClient(
            process.StandardOutput.BaseStream,
            process.StandardInput.BaseStream,
            _loggerFactory.CreateLogger<JsonRpcStdioClient>(),
            "the plugin runtime");
        // Two completions: wireReady is completed by this process's runtime/ready. ready is the
        // published one, completed only after the settings push and index rebuild, so no waiter
        // sees a loaded runtime before its settings arrive.
        var wireReady = NewReady();
        var ready = NewReady();
        lock (_stateLock)
        {
            // Every field a request reads is replaced in one locked step, so no reader pairs this
            // client with the previous process's state.
            _client = client;
            _ready = ready;
            _plugins = [];
            _readyError = null;
            _tools = null;
            _toolsClient = null;
        }
        if (previous is not null)
        {
            await previous.DisposeAsync();
        }
        // The handler closes over this start's wireReady, so only this process's runtime/ready can
        // complete it.
        client.NotificationReceived += (method, @params) => OnNotification(method, @params, wireReady);
        client.RequestHandler = OnRuntimeRequest;
        var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
            timeout.CancelAfter(_opts.ReadyTimeout);
            try
            {
                await wireReady.Task.WaitAsync(timeout.Token);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                lock (_stateLock)
                {
                    // With the 60 s default: "no runtime/ready within 60 s".
                    _readyError = $"no runtime/ready within {_opts.ReadyTimeout.TotalSeconds:F0} s";
                }
                LogReadyTimeout(_logger, _opts.ReadyTimeout);
                // TrySetResult: if runtime/ready raced in just before, its result stands and this
                // is ignored.
                wireReady.TrySetResult(false);
            }
            // False on timeout or on a runtime error. Then no snapshot or index rebuild happens,
            // and ready resolves false.
            var loaded = wireReady.Task.IsCompletedSuccessfully && wireReady.Task.Result;
            if (loaded)
            {
                // The runtime's settings layer resolves from this push.
                await PushSettingsSnapshotAsync(client);
                // The per-capability index, rebuilt from the runtime's plugins/list.
                // Best-effort: a failure leaves the previous index in place.
                if (_capabilityIndex is not null)
                {
                    try
                    {
                        var listed = await ListPluginsAsync(client, CancellationToken.None);
                        _capabilityIndex.ReplaceAll(listed);
                        LogCapabilityIndexRebuilt(_logger, listed.Count, _capabilityIndex.Count);
                    }
                    catch (Exception ex) when (ex is IOException or ObjectDisposedException
                        or OperationCanceledException or InvalidOperationException
                        or JsonRpcException)
                    {
                        LogCapabilityIndexFailed(_logger, ex);
                    }
                }
            }
            // Published last, after the settings push and the index rebuild.
            ready.TrySetResult(loaded);
        }
        finally
        {
            timeout?.Dispose();
        }
    }

    private void OnNotification(
        string method, JsonNode? @params, TaskCompletionSource<bool> ready)
    {
        switch (method)
        {
        case "runtime/ready":
            // A non-array "plugins" gives an empty list. Unlike plugins/list, empty names are kept
            // here, and a non-string entry throws.
            var plugins = (@params?["plugins"] as JsonArray)
                ?.Select(p => p?.GetValue<string>() ?? "")
                .ToArray() ?? [];
            var error = (string?)@params?["error"];
            lock (_stateLock)
            {
                _plugins = plugins;
                _readyError = error;
            }
            if (error is null)
            {
                var pluginList = string.Join(", ", plugins);
                LogReady(_logger, plugins.Length, pluginList);
            }
            else
            {
                LogReadyWithError(_logger, error);
            }
            // A later runtime/ready on the same connection still updates _plugins and _readyError,
            // but cannot change the completed outcome.
            ready.TrySetResult(error is null);
            break;
        case "writes/announce":
            TryRegisterAnnouncedWrite(@params);
            break;
        default:
            // `notifications/<name>` lands on the notifications bus; other methods from the
            // runtime are only logged.
            if (_logger.IsEnabled(LogLevel.Information))
            {
                // The payload walk only runs when the line will actually be written.
                var shape = DescribeForLog(@params);
                LogNotification(_logger, method, shape);
            }
            if (method.StartsWith("notifications/", StringComparison.Ordinal))
            {
                // The prefix is stripped: "notifications/progress" publishes Method "progress".
                // Params are cloned so subscribers never share the client's tree.
                Notifications.Publish(new(
                    method["notifications/".Length..],
                    @params?.DeepClone()));
            }
            break;
        }
    }

    // --- Runtime → host requests ---

    /// <summary>Runtime → host requests: <c>writes/prepare</c>, <c>settings/set</c> and
    /// <c>settings/setSecret</c>. Unknown methods fail with -32601 rather than being guessed
    /// at.</summary>
    private Task<JsonNode?> OnRuntimeRequest(string method, JsonNode? @params)
    {
        switch (method)
        {
        case "writes/prepare":
            // Prepared while the request runs — at that moment the plugin has only
            // announced its write and not yet written a byte (see PrepareWriteAsync).
            return PrepareWriteAsync(@params);
        case "settings/set":
        {
            var key = (string?)@params?["key"];
            if (key is null)
            {
                throw new ArgumentException("key is required");
            }
            // Any value is accepted, including null or a missing one. No snapshot or event is
            // pushed back for a runtime-originated write.
            _settings.Set(key, @params?["value"]);
            LogSettingWrite(_logger, method, key);
            return Task.FromResult<JsonNode?>(new JsonObject());
        }
        case "settings/setSecret":
        {
            var key = (string?)@params?["key"];
            if (key is null)
            {
                throw new ArgumentException("key is required");
            }
            // A non-string value makes GetValue<string> throw before this check; a missing value
            // gets the ArgumentException.
            if (@params?["value"]?.GetValue<string>() is not { } valueString)
            {
                throw new ArgumentException("value must be a string");
            }
            _settings.SetSecret(key, valueString);
            LogSettingWrite(_logger, method, key);
            return Task.FromResult<JsonNode?>(new JsonObject());
        }
        default:
            // -32601 is JSON-RPC's "method not found".
            throw new JsonRpcException(-32601, $"Unknown method: {method}");
        }
    }

    /// <summary>
    /// Prepares one plugin write: refuses a path outside the call's write scope and keeps a
    /// version of the existing file before the plugin replaces it. A write for an unknown call
    /// or to a file that does not exist yet keeps nothing.
    /// </summary>
    internal async Task<JsonNode?> PrepareWriteAsync(
        JsonNode? @params,
        // The profile home the version is kept under (else the process-wide home) and the
        // cancellation of the request that triggered this.
        string? profileHome = null,
        CancellationToken ct = default)
    {
        var callId = (string?)@params?["callId"];
        var path = (string?)@params?["path"];
        // Checked before the call lookup, so a relative path is refused even for an unknown call.
        // -32602 is JSON-RPC's "invalid params".
        if (string.IsNullOrEmpty(path) || !Path.IsPathRooted(path))
        {
            throw new JsonRpcException(-32602, "A write needs the file's full path.");
        }
        if (string.IsNullOrEmpty(callId) || !_activeCalls.TryGetValue(callId, out var call))
        {
            // An unknown call is not refused; it only answers that nothing was kept.
            return new JsonObject { ["saved"] = false };
        }
        // A path outside the call's session write scope is never kept or written.
        if (call.Session is { } scopedSession
            && scopedSession.WriteRefusal(path) is { } refusalMessage)
        {
            // Reached only when the call has a session; a call without one skips the scope check.
            LogWriteOutOfScope(_logger, path, call.SessionId);
            throw new JsonRpcException(-32000, refusalMessage);
        }

        // Keep BEFORE the write happens: the plugin has only announced the write and not
        // performed it, so this is the last moment the existing content is still there. A
        // failed keep refuses the whole write.
        if (!File.Exists(path))
        {
            // File.Exists is also false for a directory or a path the process cannot check, which
            // get the same answer.
            return new JsonObject { ["saved"] = false };  // a create has nothing to keep
        }
        if (_versions is null)
        {
            // Without the version store nothing can be kept: refuse rather than
            // forfeit the guarantee.
            throw new JsonRpcException(
                -32000,
                "The file was not changed: Filer could not keep a copy of it first (versioning is not set up).");
        }
        try
        {
            var outcome = await AgentEditSnapshot.KeepAsync(
                call.Session,
                call.SessionId,
                Path.GetFullPath(path),
                "plugin",
                _versions,
                profileHome ?? FilerPaths.Home,
                ct);
            if (outcome.Saved)
            {
                // The log shows 0 if a saved outcome has no version number.
                LogWriteVersionKept(_logger, path, outcome.Version.GetValueOrDefault(), call.SessionId);
            }
            return new JsonObject
            {
                ["saved"] = outcome.Saved,
                ["version"] = outcome.Version,
            };
        }
        catch (FileVersionException ex)
        {
            // Only FileVersionException becomes a refusal; any other exception propagates
            // unchanged.
            LogWriteVersionRefused(_logger, path, call.SessionId, ex.Message);
            throw new JsonRpcException(
                -32000,
                $"The file was not changed: Filer could not keep a copy of it first ({ex.Message}).");
        }
    }

    [LoggerMessage(Level = LogLevel.Information,
        Message = "[plugin-runtime] kept version {Version} of {Path} before a plugin write (session {SessionId})")]
    private static partial void LogWriteVersionKept(
        ILogger logger, string path, int version, string sessionId);

    [LoggerMessage(Level = LogLevel.Information,
        Message = "[plugin-runtime] refused a plugin write to {Path} (session {SessionId}): outside the run's write scope")]
    private static partial void LogWriteOutOfScope(ILogger logger, string path, string sessionId);

    [LoggerMessage(Level = LogLevel.Warning,
        Message = "[plugin-runtime] refused a plugin write to {Path} (session {SessionId}): no version could be kept — {Reason}")]
    private static partial void LogWriteVersionRefused(
        ILogger logger, string path, string sessionId, string reason);

    // --- small helpers ---

    /// <summary>
    /// Splits a command line into tokens, honoring double quotes (arguments with spaces in paths).
    /// </summary>
    internal static IReadOnlyList<string> SplitCommandLine(string commandLine) =>
        SupervisedCommand.SplitCommandLine(commandLine);

    /// <summary>
    /// Completing the task does not run waiters' continuations inline on the thread that calls
    /// TrySetResult.
    /// </summary>
    private static TaskCompletionSource<bool> NewReady() =>
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }
        // Set before the awaits, so a second call returns at once.
        _disposed = true;
        await _supervisor.DisposeAsync();
        if (_client is not null)
        {
            await _client.DisposeAsync();
        }
    }

    // --- log message helpers ---

    [LoggerMessage(Level = LogLevel.Information, Message = "[plugin-runtime] not configured (FILER_PLUGIN_RUNTIME_CMD is empty) — plugins keep running inside filer-ui")]
    private static partial void LogUnconfigured(ILogger logger);

    [LoggerMessage(Level = LogLevel.Information, Message = "[plugin-runtime] ready — {Count} plugin(s): {Plugins}")]
    private static partial void LogReady(ILogger logger, int count, string plugins);

    [LoggerMessage(Level = LogLevel.Error, Message = "[plugin-runtime] runtime/ready carried an error: {Error}")]
    private static partial void LogReadyWithError(ILogger logger, string error);

    [LoggerMessage(Level = LogLevel.Error, Message = "[plugin-runtime] no runtime/ready within {Timeout}")]
    private static partial void LogReadyTimeout(ILogger logger, TimeSpan timeout);

    [LoggerMessage(Level = LogLevel.Information, Message = "[plugin-runtime] {Method} {Shape}")]
    private static partial void LogNotification(ILogger logger, string method, string shape);

    /// <summary>
    /// A structural shape of a notification payload for the diagnostic log. Payloads
    /// carry chat state and keys — the method plus the top-level field names is the useful
    /// signal. Internal for tests.
    /// </summary>
    internal static string DescribeForLog(JsonNode? @params)
    {
        if (@params is not JsonObject obj)
        {
            // A non-object payload logs only its kind, e.g. "(Array)"; null logs "(no params)".
            return @params is null ? "(no params)" : $"({@params.GetValueKind()})";
        }
        var parts = new List<string>(obj.Count);
        foreach (var (key, node) in obj)
        {
            // Arrays log only their count, e.g. "items[3]". A value is shown only for
            // key/type/plugin/level holding a 1–64 character string of letters, digits and . _ :
            // -. Example: {"type":"progress","text":"hi"} logs "type=progress text".
            if (node is JsonArray arr)
            {
                parts.Add($"{key}[{arr.Count}]");
            }
            else if (key is "key" or "type" or "plugin" or "level"
                && node is JsonValue value
                && value.TryGetValue<string>(out var str) && LoggableToken.IsMatch(str))
            {
                parts.Add($"{key}={str}");
            }
            else
            {
                parts.Add(key);
            }
        }
        // An object without fields logs "{}".
        return parts.Count == 0 ? "{}" : string.Join(' ', parts);
    }

    private static readonly Regex LoggableToken = new("^[A-Za-z0-9._:\\-]{1,64}$", RegexOptions.CultureInvariant);

    [LoggerMessage(Level = LogLevel.Information, Message = "[plugin-runtime] capability index rebuilt from the sidecar: {Plugins} plugin(s), {Capabilities} capability(ies)")]
    private static partial void LogCapabilityIndexRebuilt(ILogger logger, int plugins, int capabilities);

    [LoggerMessage(Level = LogLevel.Warning, Message = "[plugin-runtime] capability index rebuild failed — the previous index stays")]
    private static partial void LogCapabilityIndexFailed(ILogger logger, Exception ex);

    [LoggerMessage(Level = LogLevel.Information, Message = "[plugin-runtime] {Method} {Key} persisted")]
    private static partial void LogSettingWrite(ILogger logger, string method, string key);

    [LoggerMessage(Level = LogLevel.Information, Message = "[plugin-runtime] DELETE settings for {Plugin}: {Removed} value(s)/secret(s) removed")]
    private static partial void LogSettingsDeleted(ILogger logger, string plugin, int removed);

    [LoggerMessage(Level = LogLevel.Information, Message = "[plugin-runtime] settings/snapshot pushed — {Values} value(s), {Secrets} secret(s)")]
    private static partial void LogSnapshotPushed(ILogger logger, int values, int secrets);

    [LoggerMessage(Level = LogLevel.Warning, Message = "[plugin-runtime] settings/snapshot push failed")]
    private static partial void LogSnapshotFailed(ILogger logger, Exception ex);

    [LoggerMessage(Level = LogLevel.Warning, Message = "[plugin-runtime] runtime/shutdown request failed; killing the process instead")]
    private static partial void LogShutdownRequestFailed(ILogger logger, Exception ex);
}
