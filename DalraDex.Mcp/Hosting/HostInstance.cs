namespace DalraDex.Mcp.Hosting;

/// <summary>
/// This launch of the host. Its <see cref="Id"/> is new each start, so a caller that sees it change
/// knows the host restarted (and its local model with it) since the last read.
/// </summary>
public sealed class HostInstance
{
    /// <summary>
    /// Format "N" is 32 hex digits with no hyphens.
    /// </summary>
    public string Id { get; } = Guid.NewGuid().ToString("N");
}
