using DalraDex.Mcp.WorkingAgent.AgentTree;
using Microsoft.Extensions.Logging;

namespace DalraDex.Mcp.Sessions;

/// <summary>
/// The plugin scope a host chat runs under — the folder's resolved <c>PluginAllowList</c>.
/// <c>null</c> when no folder is given.
/// </summary>
/// <remarks>
/// Software Architecture: A PATTERN — no Roslyn syntax. The settings loader is
/// the source. Read failure declines — <c>[]</c> — so an unreadable file cannot
/// hand a session every declared plugin by looking like the unrequested default.
/// </remarks>
public static class ChatPluginScope
{
    /// <summary>
    /// Null means no folder was given. An empty list means the folder allows no plugin. Callers
    /// must keep the two apart.
    /// </summary>
    public static async Task<IReadOnlyList<string>> ResolveAsync(
        WorkingAgentSettingsLoader settings, string folderPath, ILogger log, CancellationToken ct,
        string walkBoundary = null)
    {
        if (string.IsNullOrWhiteSpace(folderPath))
        {
            return null;
        }

        try
        {
            var resolved = await settings.LoadResolvedAsync(folderPath, true, walkBoundary, ct);
            return resolved.Settings.PluginAllowList;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // Cancellation is not caught here and propagates. Every other failure narrows the
            // session to no plugins.
            log.LogWarning(e, "Chat session in {Folder}: the folder's settings could not be read — the session gets no plugins", folderPath);
            return [];
        }
    }
}
