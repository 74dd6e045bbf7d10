namespace DalraDex.Mcp.WorkingAgent;

/// <summary>
/// Which of the profile's plugin packages a run's prompt actually calls for. A name that
/// isn't in the allow-list is left out, so a decoy in the document can't widen what gets
/// loaded.
/// </summary>
internal static class PluginRequirement
{
    /// <summary>
    /// Plugins the prompt text names, in allow-list order. An empty result means no prompt
    /// needs any.
    /// </summary>
    public static IReadOnlyList<string> RequiredBy(
        IReadOnlyList<string>? pluginAllowList, string? agentsMd)
    {
        // With no allow-list, or a blank prompt, no plugin is required.
        if (pluginAllowList is null || pluginAllowList.Count == 0
            || string.IsNullOrWhiteSpace(agentsMd))
            return Array.Empty<string>();

        // This is a case-insensitive substring match, so "git" is also found inside "github".
        // Blank names are excluded because an empty string is contained in every text.
        return pluginAllowList
            .Where(p => !string.IsNullOrWhiteSpace(p) && agentsMd.Contains(p, StringComparison.OrdinalIgnoreCase))
            .ToArray();
    }
}
