using System.IO;
using DalraDex.Agent.Config;
using Microsoft.Extensions.Logging;

namespace DalraDex.Agent.LocalPlugins;

/// <summary>
/// One valid, loaded local plugin: its parsed manifest plus the directory it
/// lives in.
/// </summary>
public sealed record LoadedLocalPlugin(LocalPluginManifest Manifest, string Directory);

/// <summary>
/// Scans a plugins root for local plugin subdirectories, each holding a
/// <c>local-plugin.json</c> manifest. The caller decides which root to scan;
/// this store is manifest parsing and filesystem discovery only.
/// </summary>
public sealed partial class LocalPluginStore
{
    /// <summary>Exact manifest filename the store scans for.</summary>
    public const string ManifestFileName = "local-plugin.json";

    private readonly string _rootPath;
    private readonly ILogger<LocalPluginStore> _logger;

    /// <param name="rootPath">The plugins root directory; need not exist yet — missing means empty.</param>
    /// <param name="logger">Receives a warning per skipped (malformed or invalid) manifest.</param>
    public LocalPluginStore(string rootPath, ILogger<LocalPluginStore> logger)
    {
        // The root is not checked here; existence is tested on each call, so a root created later
        // is picked up.
        _rootPath = rootPath;
        _logger = logger;
    }

    /// <summary>
    /// Lists every valid local plugin under the root, sorted by manifest name
    /// (ordinal). A missing root yields an empty list; a plugin directory
    /// without a manifest is skipped, and one with an unparseable/invalid
    /// manifest is logged and skipped rather than failing the whole scan.
    /// </summary>
    public IReadOnlyList<LoadedLocalPlugin> List()
    {
        if (!Directory.Exists(_rootPath))
        {
            return Array.Empty<LoadedLocalPlugin>();
        }

        var plugins = new List<LoadedLocalPlugin>();
        // Only immediate subdirectories are scanned; files directly under the root and deeper
        // folders are ignored.
        foreach (var dir in Directory.EnumerateDirectories(_rootPath))
        {
            if (TryLoad(dir, out var plugin))
            {
                plugins.Add(plugin!);
            }
        }

        // Sorted by manifest name, not directory name. Duplicate names are all kept, and their
        // relative order is not fixed because List.Sort is unstable.
        plugins.Sort((a, b) => string.CompareOrdinal(a.Manifest.Name, b.Manifest.Name));
        return plugins;
    }

    /// <summary>
    /// Looks a local plugin up by its exact directory name. Returns false —
    /// without throwing — for a missing root, a blank or separator-bearing
    /// name, or an unloadable directory, so a caller never needs a pre-check.
    /// </summary>
    public bool TryGet(string name, out LoadedLocalPlugin? plugin)
    {
        plugin = null;

        if (!Directory.Exists(_rootPath))
        {
            return false;
        }

        // Rejects invalid filename characters (including path separators) and "..", so the lookup
        // stays one directory level under the root.
        if (string.IsNullOrWhiteSpace(name)
            || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
            || name.Contains("..", StringComparison.Ordinal))
        {
            return false;
        }

        // Lookup is by directory name, which may differ from the manifest Name that List sorts by.
        var dir = Path.Combine(_rootPath, name);
        return TryLoad(dir, out plugin);
    }

    private bool TryLoad(string dir, out LoadedLocalPlugin? plugin)
    {
        plugin = null;

        var manifestPath = Path.Combine(dir, ManifestFileName);
        try
        {
            var json = DesktopHost.Files.AtomicFile.ReadAllTextSharedIfExists(manifestPath);
            if (json is null)
            {
                // No manifest means the directory is not a plugin; it is skipped without a
                // warning.
                return false;
            }

            var manifest = LocalPluginManifest.Parse(json);
            var problem = manifest.Validate();
            if (problem is not null)
            {
                LogInvalidManifest(_logger, dir, problem);
                return false;
            }

            plugin = new LoadedLocalPlugin(manifest, dir);
            return true;
        }
        catch (Exception ex) when (ex is FormatException or IOException or UnauthorizedAccessException)
        {
            LogInvalidManifest(_logger, dir, ex.Message);
            return false;
        }
    }

    [LoggerMessage(Level = LogLevel.Warning, Message = "Skipping local plugin at {Dir}: {Reason}")]
    private static partial void LogInvalidManifest(ILogger logger, string dir, string reason);
}
