using System.Collections.Concurrent;

namespace DalraDex.Mcp.Plugins;

/// <summary>One staged plugin install. The agent records this when the user
/// confirms an install in chat; the Plugins-page loader consumes it to prefill its
/// install dialog. Installing a plugin is a consent gate, so the loader only ever learns about it
/// from this user-confirmed record — never from a model-supplied URL or path.</summary>
public sealed record PluginInstallRequest(
    string Plugin,
    string Source,
    string DisplayName,
    string Description,
    string Why,
    IReadOnlyList<string> Permissions,
    IReadOnlyList<string> ReachesOutside,
    bool AllowedInThisFolder,
    DateTimeOffset RequestedAt);

/// <summary>Session-scoped staging for the last <c>plugin_install_plan</c> confirmation, keyed by
/// MCP session id. Kept per session so two concurrent sessions can never see each other's staged
/// plugin; the loader scopes its lookup to the session its intent was minted in.</summary>
public sealed class PluginInstallRequests
{
    /// <summary>
    /// Ordinal matching: session ids must match exactly, case included, so ids that differ only in
    /// case stay separate entries.
    /// </summary>
    private readonly ConcurrentDictionary<string, PluginInstallRequest> _bySession =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Last write wins. A second confirmation in the same session replaces the first; nothing
    /// queues.
    /// </summary>
    public void Record(string sessionId, PluginInstallRequest request)
        => _bySession[sessionId] = request;

    /// <summary>
    /// Null when nothing is staged or it was cleared. Reading does not remove the entry; only Clear
    /// does.
    /// </summary>
    public PluginInstallRequest? Get(string sessionId)
        => _bySession.TryGetValue(sessionId, out var request) ? request : null;

    /// <summary>Drop the session's staged request once the install resolves, so an un-consumed stale
    /// confirmation cannot resurface later.</summary>
    public bool Clear(string sessionId)
        => _bySession.TryRemove(sessionId, out _);
}
