using System;

namespace DalraDex.Mcp.Tools;

/// <summary>
/// Refuses tool path arguments that resolve into the denylist before use,
/// so the explanation travels back as the tool's own text instead of the
/// generic exception wrapper. Non-throwing by design: callers get the
/// refusal string or null.
/// </summary>
internal static class ToolPathRefusal
{
    /// <summary>The refusal of a blank path.</summary>
    public const string Blank = "No file path was given: name the file by its full path.";

    /// <summary>
    /// Returns a refusal message for <paramref name="path"/> if it is blank or
    /// resolves into a denied location, otherwise null. Relative paths are resolved
    /// against <paramref name="baseFolder"/> before normalization.
    /// </summary>
    public static string? For(string? path, string? baseFolder = null)
    {
        // Null, empty and whitespace-only paths all get the same Blank refusal, before any
        // resolving.
        if (string.IsNullOrWhiteSpace(path))
        {
            return Blank;
        }

        string normalized;
        try
        {
            // A rooted path ignores baseFolder. A relative path with no baseFolder is normalized
            // as given.
            string toNormalize = !System.IO.Path.IsPathRooted(path) && baseFolder != null
                ? System.IO.Path.Combine(baseFolder, path)
                : path;
            normalized = DalraDex.Rag.PathHelper.NormalizePath(toNormalize);
        }
        catch (Exception ex) when (ex is ArgumentException
            or NotSupportedException
            or System.IO.PathTooLongException)
        {
            // Not a resolvable path at all - leave the existing validation to
            // reject it properly rather than guessing at a denylist decision.
            return null;
        }

        // The denylist is asked about the normalized path, and the refusal text names that path
        // rather than the argument as typed.
        string? reason = Security.PathDenylist.GetDenialReason(normalized);
        return reason is null ? null : Security.PathDenylist.RefusalMessage(normalized, reason);
    }
}
