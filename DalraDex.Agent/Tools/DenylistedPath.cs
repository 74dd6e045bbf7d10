using DalraDex.Security;

namespace DalraDex.Agent.Tools;

/// <summary>
/// Denied-path guard for the built-in filer tools. A tool that accepts a caller-supplied
/// path runs it through <see cref="Refusal"/> before touching the filesystem. The path
/// decision itself is <see cref="PathDenylist"/>'s.
/// </summary>
internal static class DenylistedPath
{
    /// <summary>
    /// Evaluates <paramref name="path"/> against the path denylist. Returns the user-facing
    /// refusal message, or null when the path is allowed.
    /// <paramref name="fullPath"/> is always assigned with the normalized path.
    /// </summary>
    internal static string? Refusal(string? path, out string fullPath)
    {
        // Assigned before the denylist check, so callers get the normalized path even when the
        // call is refused.
        fullPath = PathHelper.NormalizePath(path);

        var reason = PathDenylist.GetDenialReason(fullPath);
        // The denylist judges the normalized path. The refusal message quotes the path exactly as
        // the caller supplied it.
        return reason is null
            ? null
            : $"Error: {PathDenylist.RefusalMessage(path!, reason)}";
    }
}
