using System.Text.Json.Nodes;

namespace DalraDex.Mcp.Plugins.Runtime;

/// <summary>
/// A declared tool as the remote plugin backend serves it: the tool as the
/// lazy-tool runtime expects to find it.
/// </summary>
public sealed record PluginRuntimeTool(
    string Name,
    string Id,
    string Plugin,
    string? Description,
    JsonNode? InputSchema,
    IReadOnlyList<string>? FileExtensions,
    JsonObject? Annotations = null,
    IReadOnlyList<string>? TargetArguments = null);
