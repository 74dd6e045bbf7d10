namespace DalraDex.Mcp.Plugins.Runtime;

/// <summary>
/// A declared plugin as the plugin manager lists it: its identity, where it comes
/// from, what it declares and the permissions it asks for.
/// </summary>
public sealed record InstallablePlugin(
    string Name,
    string Source,
    string DisplayName,
    string? Description,
    string? Version,
    IReadOnlyList<string> Capabilities,
    IReadOnlyList<InstallableTool> Tools,
    IReadOnlyList<string> Permissions,
    string? NeedsNewerFiler = null);
