/*
 * Resolves per-session scope from the session id set on the provider: the session's explorer and
 * folder paths, the paths a search may cover, and publishing events into the session. Every lookup
 * goes through the agent process manager at call time, so an unknown session yields null paths and
 * no publish.
 */
using DalraDex.Mcp.WorkingAgent.AgentTree;
using MelnoTro.Host.Protocol;

namespace DalraDex.Mcp.Sessions;

public class SessionScopeProvider : ISessionScopeProvider
{
    private readonly AgentProcessManager _manager;
    private readonly WorkingAgentSettingsLoader _settingsLoader;

    public SessionScopeProvider(AgentProcessManager manager, WorkingAgentSettingsLoader settingsLoader)
    {
        _manager = manager;
        _settingsLoader = settingsLoader;
    }

    public string? SessionId { get; set; }

    public virtual string? ExplorerPath => SessionId is not null
        ? _manager.Get(SessionId)?.ExplorerPath
        : null;

    public virtual string? FolderPath => SessionId is not null
        ? _manager.Get(SessionId)?.FolderPath
        : null;

    /// <summary>
    /// Returns null when no explorer path is known. Otherwise it returns the leaf alone, or the
    /// leaf plus all its ancestors when the resolved settings enable IncludeParent. Any settings
    /// failure other than cancellation falls back to the leaf alone.
    /// </summary>
    public async Task<string[]?> GetPathScopesAsync(CancellationToken ct)
    {
        var leaf = ExplorerPath;
        if (string.IsNullOrWhiteSpace(leaf)) return null;

        bool includeParent;
        try
        {
            var resolved = await _settingsLoader.LoadResolvedAsync(leaf, true, ct: ct);
            includeParent = resolved.Settings.Rag.IncludeParent;
        }
        catch (OperationCanceledException) { throw; }
        catch { return [leaf]; }

        return includeParent ? BuildAncestorChain(leaf) : [leaf];
    }

    /// <summary>
    /// Example: on Unix, /a/b yields /a/b, /a and /. The leaf is made absolute first, so a relative
    /// path expands against the current directory.
    /// </summary>
    internal static string[] BuildAncestorChain(string leaf)
    {
        var chain = new List<string>();
        var current = Path.GetFullPath(leaf);
        while (!string.IsNullOrEmpty(current))
        {
            chain.Add(current);
            var parent = Directory.GetParent(current);
            if (parent is null) break;
            current = parent.FullName;
        }
        return [.. chain];
    }

    public bool TryPublishEvent(ServerEvent evt)
    {
        // Publishing is refused without a session id, for an unknown session, or once the session
        // has ended; the return value reports whether the event was handed over.
        if (SessionId is null) return false;
        var session = _manager.Get(SessionId);
        if (session is null || session.State == AgentSessionState.Ended) return false;
        session.Publish(evt);
        return true;
    }
}
