namespace DalraDex.Mcp.WorkingAgent;

using System.Collections.Generic;
using DalraDex.Mcp.WorkingAgent.Pipeline;

/// <summary>
/// Which items each output of a working-agent run came from.
/// </summary>
public sealed record LineagePlan(
    IReadOnlyDictionary<string, IReadOnlyList<string>> PerOutput,
    IReadOnlyList<string> Union)
{
    /// <summary>
    /// Items to credit for a given output — or all of them when the model named no origin.
    /// </summary>
    public IReadOnlyList<string> ForOutput(string path)
        => PerOutput.TryGetValue(PendingWriteRegistry.NormalizePath(path), out var listed) ? listed : Union;

    /// <summary>The single item recorded for each output, keyed by normalized path.</summary>
    public IReadOnlyDictionary<string, string> ItemPerOutput { get; init; } = new Dictionary<string, string>();

    /// <summary>The item recorded for a given output, or null when none was recorded.</summary>
    public string? ItemFor(string path)
        => ItemPerOutput.TryGetValue(PendingWriteRegistry.NormalizePath(path), out var item) ? item : null;
}
