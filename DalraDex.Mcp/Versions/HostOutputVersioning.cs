using DalraDex.Rag;
using DalraDex.Rag.Services;
using DalraDex.Security;
using Microsoft.Extensions.Logging;

namespace DalraDex.Mcp.Versions;

/// <summary>
/// The host's <see cref="IPreReplaceVersioning"/> — keeps a version of a file
/// before the host writes over it (FILE-VERSIONS-1 L5).
/// </summary>
/// <remarks>
/// Resolves the version store with <see cref="FileVersionService.StoreForFile"/>
/// and saves through <see cref="FileVersionService"/>. Non-existent files (an
/// overwrite of nothing) keep nothing, and denylisted paths are skipped
/// outright — <see cref="FileVersionService"/> does not consult the denylist
/// itself.
///
/// <see cref="ProfileHome"/> defaults to <see cref="FilerPaths.Home"/> and may
/// be set per instance.
/// </remarks>
public sealed partial class HostOutputVersioning(
    FileVersionService versions,
    ILogger<HostOutputVersioning> logger) : IPreReplaceVersioning
{
    /// <summary>Profile home the store resolves against.</summary>
    internal string ProfileHome { get; init; } = FilerPaths.Home;

    /// <inheritdoc />
    public async Task KeepAsync(string path, string tool, CancellationToken ct)
    {
        // The path is made absolute first, so the existence check, denylist and store lookup all
        // see the same path. A relative input resolves against the current directory.
        var full = Path.GetFullPath(path);
        if (!File.Exists(full))
        {
            // Overwriting nothing — nothing to keep.
            return;
        }

        if (PathDenylist.IsDenied(full))
        {
            // Denylisted paths are never versioned, so the host skips them.
            return;
        }

        // Only FileVersionException is translated. Other exceptions, including cancellation
        // through ct, propagate unchanged.
        try
        {
            var store = FileVersionService.StoreForFile(full, ProfileHome);
            // The tool name goes into the version's metadata, so a kept version can be traced to
            // what replaced the file.
            var saved = await versions.SaveAsync(
                store, full, true, "filer-host",
                new Dictionary<string, string> { ["tool"] = tool },
                null, ct);

            LogKept(logger, full, saved.Number, tool);
        }
        catch (FileVersionException ex)
        {
            // Surface as the neutral rag exception.
            throw new PreReplaceVersionException(ex.Message, ex);
        }
    }

    [LoggerMessage(Level = LogLevel.Information,
        Message = "Kept version {Version} of {Path} before {Tool} replaced it")]
    private static partial void LogKept(ILogger logger, string path, int version, string tool);
}
