using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace Filer.Launcher.Services;

/// <summary>
/// Manages shadow copy: the launcher runs from version-resolved locations
/// (components/launcher/ or launcher/current/, whichever has the highest version),
/// leaving the original file copy-friendly for updates.
/// </summary>
public partial class ShadowCopyManager
{
    private readonly string _filerDir;
    private readonly ILogger<ShadowCopyManager> _logger;

    public ShadowCopyManager(string filerDir, ILogger<ShadowCopyManager> logger)
    {
        _filerDir = filerDir;
        _logger = logger;
    }

    /// <summary>
    /// Returns true when the current process is executing from the shadow copy directory.
    /// </summary>
    public bool IsRunningFromShadowCopy()
    {
        var processPath = Environment.ProcessPath;
        // Without a known process path, the location cannot be confirmed, so it reports false.
        if (string.IsNullOrEmpty(processPath))
        {
            return false;
        }

        var runningDir = Path.Combine(_filerDir, "launcher", "running");
        // A case-insensitive prefix match, because Windows paths ignore case.
        return processPath.StartsWith(runningDir, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Picks the source directory whose Filer.Launcher.exe has the highest version.
    /// Candidates: components/launcher/, launcher/current/, and the original location.
    /// </summary>
    public string DetermineSource()
    {
        var componentsDir = Path.Combine(_filerDir, "components", "launcher");
        var currentDir = Path.Combine(_filerDir, "launcher", "current");
        // A null ProcessPath becomes "", which the loop skips and the fallback below returns.
        var originalDir = Path.GetDirectoryName(Environment.ProcessPath) ?? "";

        var candidates = new List<(string Dir, string Version)>();

        foreach (var dir in new[] { componentsDir, currentDir, originalDir })
        {
            if (string.IsNullOrEmpty(dir))
                continue;
            var exePath = Path.Combine(dir, "Filer.Launcher.exe");
            if (!File.Exists(exePath))
                continue;
            var version = GetFileVersion(exePath);
            // Executables without a readable version are dropped, not ranked as lowest.
            if (version != null)
                candidates.Add((dir, version));
        }

        // The fallback does not check that the original directory holds Filer.Launcher.exe.
        if (candidates.Count == 0)
        {
            _logger.LogWarning("No launcher source candidates found — falling back to {OriginalDir}", originalDir);
            return originalDir;
        }

        // Aggregate keeps the earlier entry on a tie (>= 0), so equal versions favour
        // components/launcher, then launcher/current, then the original directory, in the order
        // they were added.
        var best = candidates.Aggregate((a, b) =>
            ComponentDownloader.CompareVersions(a.Version, b.Version) >= 0 ? a : b);

        _logger.LogInformation("Shadow copy source selected: {Dir} (v{Version}) from {Count} candidate(s)",
            best.Dir, best.Version, candidates.Count);
        return best.Dir;
    }

    /// <summary>
    /// Copies all files from the source directory to launcher/running/,
    /// clearing the directory first if it already exists.
    /// Returns the full path to the copied Filer.Launcher.exe.
    /// </summary>
    public string EnsureShadowCopy(string sourceDir)
    {
        var runningDir = Path.Combine(_filerDir, "launcher", "running");

        // Clearing first stops files left by an earlier copy from mixing with the new set.
        // Directory.Delete throws if a file inside is still in use.
        if (Directory.Exists(runningDir))
        {
            Directory.Delete(runningDir, recursive: true);
        }

        Directory.CreateDirectory(runningDir);

        // Directory.GetFiles is not recursive, so subdirectories of the source are not copied.
        foreach (var file in Directory.GetFiles(sourceDir))
        {
            var destFile = Path.Combine(runningDir, Path.GetFileName(file));
            File.Copy(file, destFile, overwrite: true);
        }

        // The path is built, not checked, so it is missing if the source had no
        // Filer.Launcher.exe.
        return Path.Combine(runningDir, "Filer.Launcher.exe");
    }

    /// <summary>
    /// Copies all files from the directory containing the pending executable into
    /// launcher/current/, replacing any files already there. Does not kill or restart
    /// any processes.
    /// </summary>
    public void AcceptUpdate(string pendingExePath)
    {
        var currentDir = Path.Combine(_filerDir, "launcher", "current");
        if (Directory.Exists(currentDir))
        {
            Directory.Delete(currentDir, recursive: true);
        }

        Directory.CreateDirectory(currentDir);

        var sourceDir = Path.GetDirectoryName(pendingExePath)!;
        foreach (var file in Directory.GetFiles(sourceDir))
        {
            var destFile = Path.Combine(currentDir, Path.GetFileName(file));
            File.Copy(file, destFile, overwrite: true);
        }
    }

    /// <summary>
    /// Removes the launcher/current directory entirely.
    /// </summary>
    public void Rollback()
    {
        var currentDir = Path.Combine(_filerDir, "launcher", "current");
        if (Directory.Exists(currentDir))
        {
            Directory.Delete(currentDir, recursive: true);
        }
    }

    /// <summary>
    /// Returns the version string for the given executable, or null if unavailable.
    /// </summary>
    protected virtual string? GetFileVersion(string path)
    {
        try
        {
            var info = FileVersionInfo.GetVersionInfo(path);
            // FileVersion can itself be null, which callers treat the same as a read failure.
            return info.FileVersion;
        }
        catch (Exception ex)
        {
            LogFileVersionReadFailed(ex, path);
            return null;
        }
    }

    [LoggerMessage(Level = LogLevel.Warning, Message = "Failed to read the file version of {Path}.")]
    private partial void LogFileVersionReadFailed(Exception ex, string path);
}
