namespace DalraDex.Mcp.Versions;

/// <summary>
/// A version-store operation failed (FILE-VERSIONS-1 L2).
/// </summary>
/// <remarks>
/// Carries a stable error code. Mappers at the service boundaries (such as
/// <c>HostOutputVersioning</c>) translate this into their own contract, so
/// this exception has no per-transport mapping of its own.
/// </remarks>
public sealed class FileVersionException(string code, string message, Exception? inner = null)
    : Exception(message, inner)
{
    /// <summary>The stable error code of the failure.</summary>
    public string Code { get; } = code;
}
