namespace DalraDex.Mcp.Plugins;

/// <summary>Per-plugin capability summary, derived from a host <c>plugin_status</c> item.</summary>
public sealed record PluginCapabilitySummary(
    string PluginName,
    IReadOnlyList<string> Capabilities,
    IReadOnlyList<string> ToolIds,
    IReadOnlyList<string>? Hooks = null);

/// <summary>
/// One plugin that provides a particular capability. PluginHost is the dispatcher; this
/// just records which plugin owns it and which tools they expose.
/// </summary>
public sealed record PluginCapabilityMatch(string PluginName, IReadOnlyList<string> ToolIds);

/// <summary>
/// Mutable index of what each installed plugin can do. Refreshed on every
/// <c>plugin_status</c> payload pushed by ControlPlane — the agent always reads the latest
/// snapshot, so out-of-band install/uninstall is reflected without a daemon restart.
/// </summary>
public sealed class PluginCapabilityIndex
{
    /// <summary>
    /// Shared empty maps used before the first push. They are exposed only through read-only
    /// interfaces.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, IReadOnlyList<PluginCapabilityMatch>> EmptyIndex =
        new Dictionary<string, IReadOnlyList<PluginCapabilityMatch>>(StringComparer.Ordinal);

    private static readonly IReadOnlyDictionary<string, IReadOnlyList<string>> EmptyByPluginName =
        new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);

    // capability → matching plugins. Volatile so reads see the latest snapshot without locking.
    private volatile IReadOnlyDictionary<string, IReadOnlyList<PluginCapabilityMatch>> _index = EmptyIndex;

    // pluginName → declared capabilities. Drives "tool/plugin not connected" diagnostics
    // and lets callers tell an unknown plugin apart from an installed-but-no-capability one.
    private volatile IReadOnlyDictionary<string, IReadOnlyList<string>> _byPluginName = EmptyByPluginName;

    // Pushed-plugin presence sets. The push item's `directory` field is a UUID
    // bundle id for received plugins — NOT a filesystem path usable for `reachesOutside`
    // containment checks. Detection therefore uses name-keyed presence.
    private volatile HashSet<string> _pluginNames = new(StringComparer.Ordinal);
    /// <summary>
    /// Each field is replaced whole by ReplaceAll and never mutated afterwards. The fields are
    /// swapped one at a time, so a reader running during a push may see some from the previous push
    /// and some from this one.
    /// </summary>
    private volatile Dictionary<string, IReadOnlyList<string>> _toolsByPlugin = new(StringComparer.Ordinal);

    // Plugins that declare the procedural-memory session-message relay hook.
    // DalraDex.Rag.FilerPluginSessionStore.RelayAsync filters by
    // `Hooks.Contains("onSessionMessage", StringComparer.Ordinal)`; mirror that exact
    // predicate here so the diagnostic surface never disagrees with the runtime relay.
    private volatile HashSet<string> _sessionRelays = new(StringComparer.Ordinal);

    /// <summary>True after the first push has been processed. Hosts use this to distinguish “push-driven
    /// snapshot is empty” (degrade diagnostics) from “no push yet”.</summary>
    public bool HasReceivedPush { get; private set; }

    /// <summary>True when a plugin by this name was present in the latest snapshot.
    /// Presence alone — independent of whether it declared any capability.</summary>
    public bool IsInstalled(string pluginName)
        => !string.IsNullOrWhiteSpace(pluginName) && _pluginNames.Contains(pluginName);

    /// <summary>True when the installed plugin declares the procedural-memory session-message relay
    /// hook. Consumed by the unified <c>plugin_session_store_unavailable</c>
    /// diagnostic; the value flows transitively into
    /// <c>TransactionalSessionMessageStore.IsRelayEnabled</c> through <c>UnifiedMemoryTools</c>.</summary>
    public bool RelaysSessionMessages(string pluginName)
        => !string.IsNullOrWhiteSpace(pluginName) && _sessionRelays.Contains(pluginName);

    /// <summary>Tool ids the named plugin exposes, or empty if absent from the snapshot.</summary>
    public IReadOnlyList<string> ToolsOf(string pluginName)
        => !string.IsNullOrWhiteSpace(pluginName) && _toolsByPlugin.TryGetValue(pluginName, out var tools)
            ? tools : Array.Empty<string>();

    /// <summary>Replace every entry with the plugin set carried by the latest push.
    /// Grouping is by exact plugin name (ordinal); the host is the single source of truth, so
    /// case-insensitive equivalences (`Foo` vs `foo`) are kept as distinct entries.</summary>
    public void ReplaceAll(IEnumerable<PluginCapabilitySummary> plugins)
    {
        ArgumentNullException.ThrowIfNull(plugins);
        // Materialized once because the input is enumerated five times below. A lazy sequence
        // would otherwise be re-run for each pass and could yield different rows.
        plugins = plugins as IReadOnlyCollection<PluginCapabilitySummary> ?? plugins.ToList();

        // This is set before any field is replaced, and even for an empty push. A reader may
        // therefore see true while the previous sets are still published.
        HasReceivedPush = true;
        // Null rows and blank names are left out of presence. The '!' only silences the nullable
        // warning.
        _pluginNames = plugins
            .Where(p => p is not null && !string.IsNullOrWhiteSpace(p.PluginName))
            .Select(p => p.PluginName!)
            .ToHashSet(StringComparer.Ordinal);
        // A null Hooks list means no relay. The match is ordinal and case-sensitive, so
        // "OnSessionMessage" does not count.
        _sessionRelays = plugins
            .Where(p => p is not null
                && !string.IsNullOrWhiteSpace(p.PluginName)
                && p.Hooks?.Contains("onSessionMessage", StringComparer.Ordinal) == true)
            .Select(p => p.PluginName!)
            .ToHashSet(StringComparer.Ordinal);
        // A null ToolIds becomes empty. ToArray copies, so later changes to the summary's list do
        // not reach the snapshot.
        _toolsByPlugin = plugins
            .Where(p => p is not null && !string.IsNullOrWhiteSpace(p.PluginName))
            .GroupBy(p => p.PluginName!, StringComparer.Ordinal)
            .ToDictionary(
                g => g.Key,
                // Host plugin_status surfaces carry one row per plugin name —
                // disabled / name-conflict rows have `loaded = false` and tools = []. First-wins
                // treats the leading row as ground truth and prevents trailing disabled rows from
                // replacing tools under the same name.
                g => (IReadOnlyList<string>)(g.First().ToolIds ?? Array.Empty<string>()).ToArray(),
                StringComparer.Ordinal);

        // Inverted index: capability → plugins, for "who can do X?". Host emits at most one
        // row per plugin name, so the plugin contributes its declared capabilities exactly once.
        var next = new Dictionary<string, List<PluginCapabilityMatch>>(StringComparer.Ordinal);
        // Unlike the maps above, this loop keeps rows with a null or blank name and indexes them
        // under "". A duplicate name adds its row again under each capability.
        foreach (var plugin in plugins)
        {
            if (plugin is null || plugin.Capabilities is not { Count: > 0 } caps) continue;
            var match = new PluginCapabilityMatch(
                plugin.PluginName ?? string.Empty,
                plugin.ToolIds ?? Array.Empty<string>());
            foreach (var cap in caps)
            {
                // Blank capability strings are skipped and never become index keys.
                if (string.IsNullOrWhiteSpace(cap)) continue;
                if (!next.TryGetValue(cap, out var bucket))
                {
                    bucket = new List<PluginCapabilityMatch>();
                    next[cap] = bucket;
                }
                bucket.Add(match);
            }
        }

        // The new index is built in full before it is assigned, so readers never see a half-filled
        // dictionary.
        _index = next.ToDictionary(
            kvp => kvp.Key,
            kvp => (IReadOnlyList<PluginCapabilityMatch>)kvp.Value.AsReadOnly(),
            StringComparer.Ordinal);
        // Only plugins with at least one capability get an entry here. FindByPluginName is
        // therefore empty both for an absent plugin and for one that declares none; IsInstalled
        // tells the two apart. With duplicate names, this map takes the last row while tools take
        // the first.
        _byPluginName = plugins
            .Where(p => p is not null && !string.IsNullOrWhiteSpace(p.PluginName)
                && p.Capabilities is { Count: > 0 })
            .GroupBy(p => p.PluginName!, StringComparer.Ordinal)
            .ToDictionary(
                g => g.Key,
                // Host plugin_status surfaces contain at most one row per plugin name
                // (later rows for the same name are disabled / name-conflict rows with
                // `loaded = false`). Last-wins is therefore safe and avoids union-merging
                // duplicate names.
                g => (IReadOnlyList<string>)g.Last().Capabilities!
                    .Where(c => !string.IsNullOrWhiteSpace(c))
                    .ToArray(),
                StringComparer.Ordinal);
    }

    /// <summary>Quick check: does <paramref name="pluginName"/> declare any capabilities? Returns the
    /// declared set, or empty when the plugin declared none or is absent from the snapshot.</summary>
    public IReadOnlyList<string> FindByPluginName(string pluginName)
        => !string.IsNullOrWhiteSpace(pluginName) && _byPluginName.TryGetValue(pluginName, out var caps)
            ? caps
            : Array.Empty<string>();

    /// <summary>
    /// Blank input returns empty. The lookup is ordinal, so capability names are case-sensitive.
    /// </summary>
    public IReadOnlyList<PluginCapabilityMatch> FindByCapability(string capability)
    {
        if (string.IsNullOrWhiteSpace(capability)) return Array.Empty<PluginCapabilityMatch>();
        return _index.TryGetValue(capability, out var matches) ? matches : Array.Empty<PluginCapabilityMatch>();
    }

    /// <summary>Snapshot of every capability currently indexed, copied on each call.</summary>
    public IReadOnlyCollection<string> KnownCapabilities => _index.Keys.ToArray();

    /// <summary>Number of distinct capabilities in the index. Useful for diagnostics.</summary>
    public int Count => _index.Count;
}
