using System.Text.Json.Serialization;

namespace DalraDex.Mcp.Versions;

/// <summary>
/// Result of a version-store prune — <see cref="FreedBytes"/> and the bytes
/// <see cref="TotalBytes"/> left behind (FILE-VERSIONS-1 L2).
/// </summary>
public sealed record PruneReply(
    [property: JsonPropertyName("freedBytes")] long FreedBytes,
    [property: JsonPropertyName("totalBytes")] long TotalBytes);
