namespace DalraDex.Mcp.Plugins.Runtime;

/// <summary>
/// One declared tool, flattened to what the plugin manager renders: a label, a
/// sentence, and the two truths about it that change what the user is agreeing to.
/// </summary>
public sealed record InstallableTool(
    string Id,
    string? Title,
    string? Description,
    bool ReachesOutside,
    bool Writes);
