using System.IO.Compression;
using System.Text.Json;
using DesktopHost.Files;
using Filer.Launcher.Models;
using Microsoft.Extensions.Logging;

namespace Filer.Launcher.Services;

/// <summary>
/// Installs or updates the host, ai and ui components from an update manifest. Every artifact is
/// downloaded and verified before anything is extracted, and components.json is written only after
/// extraction succeeds.
/// </summary>
public sealed class BootstrapService
{
    private readonly ComponentDownloader _downloader;
    private readonly ILogger<BootstrapService> _logger;
    private readonly UpdateSignatures _signatures;

    public BootstrapService(
        ComponentDownloader downloader,
        ILogger<BootstrapService> logger,
        UpdateSignatures signatures)
    {
        _downloader = downloader;
        _logger = logger;
        _signatures = signatures;
    }

    /// <summary>
    /// Check if all runtime components are installed.
    /// Returns true when the host and AI executables are present and some UI
    /// is present. Callers that receive false should invoke
    /// <see cref="BootstrapAsync"/>, which either downloads + extracts
    /// missing/outdated components or throws.
    /// </summary>
    public static bool AreComponentsInstalled(string componentsDir)
    {
        var hostExe = File.Exists(Path.Combine(componentsDir, "host", "filer-host.exe"));
        var aiExe = File.Exists(Path.Combine(componentsDir, "ai", "dalradex.exe"));
        var uiOk = UiSlots.AnyUiPresent(componentsDir);
        return hostExe && aiExe && uiOk;
    }

    /// <summary>
    /// Download and extract all missing runtime components from the update server.
    /// Reports progress via onStatus callback.
    /// </summary>
    public async Task BootstrapAsync(
        string componentsDir,
        string componentsJsonPath,
        string manifestUrl,
        Action<BootstrapStatus> onStatus,
        CancellationToken ct = default)
    {
        string? tempDir = null;
        try
        {
            onStatus(new BootstrapStatus { Phase = "checking", Message = "components..." });

            // 1. Determine which components are missing
            var componentFiles = new[]
            {
                ("host", "host/filer-host.exe"),
                ("ai", "ai/dalradex.exe"),
                ("ui", "ui/Filer.exe"),
            };

            var missing = componentFiles
                .Where(c =>
                {
                    // A missing host or ai executable always counts as missing. A missing
                    // ui/Filer.exe counts only when no UI slot is present, so a slot-based UI is
                    // not queued again.
                    if (!File.Exists(Path.Combine(componentsDir, c.Item2))) return c.Item1 != "ui" || !UiSlots.AnyUiPresent(componentsDir);
                    return false;
                })
                .Select(c => c.Item1)
                .ToHashSet();

            _logger.LogInformation("Missing components: {Missing}",
                missing.Count > 0 ? string.Join(", ", missing) : "none");

            // 2. Fetch manifest (regardless of which components are missing: we need
            // checksums and artifact URLs for ALL components)
            var manifest = await _downloader.FetchManifestAsync(manifestUrl, ct);

            // 3. Read local versions and compare against manifest for ALL components
            var localState = ComponentState.Read(componentsJsonPath);
            // Missing components are queued first; the loop below skips them, so no name is queued
            // twice.
            var toDownload = new List<string>(missing);

            var manifestVersions = new Dictionary<string, string>
            {
                ["host"] = manifest.Host.Version,
                ["ai"] = manifest.Ai.Version,
                ["ui"] = manifest.Ui.Version,
            };

            var localVersions = new Dictionary<string, string>
            {
                ["host"] = localState.Host.Version,
                ["ai"] = localState.Ai.Version,
                ["ui"] = localState.Ui.Version,
            };

            foreach (var name in new[] { "host", "ai", "ui" })
            {
                if (missing.Contains(name)) continue; // already queued
                // Only a positive comparison queues a download; any other result keeps the
                // installed component.
                if (ComponentDownloader.CompareVersions(manifestVersions[name], localVersions[name]) > 0)
                {
                    _logger.LogInformation(
                        "Component {Name} outdated: {Local} → {Remote}",
                        name, localVersions[name], manifestVersions[name]);
                    toDownload.Add(name);
                }
            }

            // Nothing is queued: no temp directory is created and components.json is left
            // untouched.
            if (toDownload.Count == 0)
            {
                _logger.LogInformation("All components are up to date");
                onStatus(new BootstrapStatus { Phase = "ready" });
                return;
            }

            _logger.LogInformation(
                "Components to download: {Components}",
                string.Join(", ", toDownload));

            // 4. Download and extract only missing/outdated components
            tempDir = Path.Combine(Path.GetTempPath(), $"filer-bootstrap-{Guid.NewGuid():N}");
            Directory.CreateDirectory(tempDir);

            var manifests = new Dictionary<string, ComponentManifest>
            {
                ["host"] = manifest.Host,
                ["ai"] = manifest.Ai,
                ["ui"] = manifest.Ui,
            };

            // Resolve every runtime layer before any byte moves. Fail HERE, not after
            // a download, when the manifest cannot supply a usable runtime for a
            // component: a component must never be paired with the wrong runtime.
            var layers = new Dictionary<string, RuntimeLayer>(StringComparer.Ordinal);
            foreach (var name in toDownload)
            {
                var lookup = UpdateManifest.TryGetRuntime(manifest, manifests[name], out var layer);
                if (lookup == RuntimeLookup.Unusable
                    || (lookup == RuntimeLookup.Found && !RuntimeLayer.CanCarry(name, layer.Name)))
                {
                    throw new InvalidOperationException(
                        $"{name} v{manifests[name].Version} needs the runtime layer '{manifests[name].Runtime}', " +
                        "which this launcher cannot fetch from the manifest");
                }
                // A lookup that is neither Unusable nor Found leaves the component without a
                // layer, and it installs as a single zip.
                if (lookup == RuntimeLookup.Found) layers[name] = layer;
            }
            // A split UI needs both: ui must be queued and its runtime layer must have been found.
            var isSplitUi = layers.ContainsKey("ui");

            // One runtime layer can feed several components, so fetch each distinct
            // layer once, and only when its store is not already valid.
            var layersToFetch = layers.Values
                .DistinctBy(l => (l.Name, l.Id))
                .Where(l => !RuntimeStores.IsValid(RuntimeStores.StoreDir(componentsDir, l.Name, l.Id), l.Name))
                .ToList();

            // 5. Parallel download with combined progress
            var progressPerComponent = new Dictionary<string, (long received, long total)>();
            var progressLock = new object();

            // Download callbacks can arrive on several threads, so the shared totals are guarded.
            // Only keys that have reported count toward the totals. For example, 50 of 200 and 100
            // of 100 give 150 * 100 / 300 = 50%. onStatus runs outside the lock and may be called
            // concurrently.
            void ReportProgress(string key, long received, long total)
            {
                int percent;
                lock (progressLock)
                {
                    progressPerComponent[key] = (received, total);
                    var totalReceived = progressPerComponent.Values.Sum(p => p.received);
                    var totalAll = progressPerComponent.Values.Sum(p => p.total);
                    // Guards the division while no download has reported a total yet.
                    percent = totalAll > 0 ? (int)(totalReceived * 100 / totalAll) : 0;
                }
                onStatus(new BootstrapStatus
                {
                    Phase = "downloading",
                    Percent = percent,
                    Message = "Downloading components...",
                });
            }

            Task DownloadComponentAsync(string name)
            {
                // This method is not async, so a missing artifact throws while the task list is
                // built, not from WhenAll.
                if (!manifests[name].Artifacts.TryGetValue("win-x64", out var artifact))
                    throw new InvalidOperationException($"No win-x64 artifact for component '{name}'");

                var destPath = Path.Combine(tempDir, name + ".zip");
                return _downloader.DownloadFileAsync(
                    artifact.Url, destPath, 0,
                    (r, t) => ReportProgress(name, r, t),
                    ct);
            }

            var tasks = toDownload.Select(DownloadComponentAsync).ToList();

            // Runtime layers download alongside the components.
            foreach (var layer in layersToFetch)
            {
                // The name pattern here must match the one used by verification and
                // ExtractRuntimeStore.
                var dest = Path.Combine(tempDir, layer.Name + "-runtime.zip");
                tasks.Add(_downloader.DownloadFileAsync(
                    layer.Artifact.Url, dest, 0,
                    (r, t) => ReportProgress(layer.Name + "-runtime", r, t),
                    ct));
            }

            // Verification starts only after every download has finished. A failed download
            // surfaces here and goes to the catch.
            await Task.WhenAll(tasks);

            // 6. Verify SHA-256 and authenticity for each component, then for each runtime layer
            foreach (var name in toDownload)
            {
                var m = manifests[name];
                var platform = "win-x64";
                var artifact = m.Artifacts[platform];

                var filePath = Path.Combine(tempDir, name + ".zip");
                if (!ComponentDownloader.VerifySha256(filePath, artifact.Sha256))
                {
                    throw new InvalidOperationException(
                        $"SHA-256 verification failed for component '{name}'");
                }

                _logger.LogInformation("SHA-256 verified for {Name}", name);

                _signatures.CheckComponent(filePath, name, m.Version);
            }

            foreach (var layer in layersToFetch)
            {
                if (!ComponentDownloader.VerifySha256(
                        Path.Combine(tempDir, layer.Name + "-runtime.zip"), layer.Artifact.Sha256))
                {
                    throw new InvalidOperationException(
                        $"SHA-256 verification failed for the {layer.Name} runtime");
                }

                _logger.LogInformation("SHA-256 verified for the {Name} runtime", layer.Name);

                _signatures.CheckRuntime(
                    Path.Combine(tempDir, layer.Name + "-runtime.zip"), layer.Name, layer.Id);
            }

            // Install each fetched runtime layer as a store before the components that use it.
            foreach (var layer in layersToFetch)
            {
                ExtractRuntimeStore(componentsDir, tempDir, layer);
            }

            // 7. Extract each component AFTER its checksum verifies. A split UI is
            // instead unpacked into its own slot and composed with its runtime.
            foreach (var name in toDownload)
            {
                onStatus(new BootstrapStatus
                {
                    Phase = "extracting",
                    Message = "Installing " + name + "...",
                });

                if (name == "ui" && isSplitUi)
                {
                    ExtractSplitUi(componentsDir, tempDir, manifest.Ui.Version, layers["ui"].Id);
                    continue;
                }

                var zipPath = Path.Combine(tempDir, name + ".zip");
                var extractDir = Path.Combine(componentsDir, name);

                // The old directory is removed whole, so no files from the previous version remain
                // beside the new ones.
                if (Directory.Exists(extractDir))
                {
                    _logger.LogInformation("Removing existing {Dir}", extractDir);
                    Directory.Delete(extractDir, recursive: true);
                }

                Directory.CreateDirectory(extractDir);
                ZipFile.ExtractToDirectory(zipPath, extractDir);

                _logger.LogInformation("Extracted {Name} to {Dir}", name, extractDir);
            }

            // 8. Cleanup temp
            CleanupTempDir(tempDir);
            // Cleared so the catch block does not try to delete the folder again.
            tempDir = null;

            // 9. Update components.json only AFTER successful extraction
            var now = DateTime.UtcNow.ToString("o");
            // Only downloaded components get new entries; the others keep what localState already
            // held.
            foreach (var name in toDownload)
            {
                var version = new ComponentVersion
                {
                    Version = manifestVersions[name],
                    UpdatedAt = now,
                };
                switch (name)
                {
                    case "host":
                        // Only the host entry records its runtime layer.
                        if (layers.TryGetValue("host", out var hostRuntime))
                            version.Runtime = RuntimeStores.Format(hostRuntime.Name, hostRuntime.Id);
                        localState.Host = version;
                        break;
                    case "ai":
                        localState.Ai = version;
                        break;
                    case "ui":
                        localState.Ui = version;
                        break;
                }
            }

            ComponentState.Write(componentsJsonPath, localState);
            _logger.LogInformation("Updated components.json");

            // Sync the Add/Remove Programs DisplayVersion with the Filer
            // component version.
            if (localState.Ui.Version != "0.0.0")
            {
                UninstallEntry.SetDisplayVersion(localState.Ui.Version, _logger);
            }

            onStatus(new BootstrapStatus { Phase = "ready" });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Bootstrap failed");
            // The caller sees the error twice: once as an "error" status and once as the rethrown
            // exception.
            onStatus(new BootstrapStatus { Phase = "error", Error = ex.Message });

            // Clean up partial temp files in failure path
            if (tempDir != null)
                CleanupTempDir(tempDir);

            throw;
        }
    }

    /// <summary>
    /// Split UI extraction: unpack the app zip into its versioned slot inside
    /// <c>ui/</c>, then compose it with its already installed runtime.
    /// </summary>
    private void ExtractSplitUi(string componentsDir, string tempDir, string uiVersion, string runtimeId)
    {
        // An existing slot for the same version is replaced whole rather than merged.
        var slot = UiSlots.SlotDir(componentsDir, uiVersion);
        if (Directory.Exists(slot))
        {
            _logger.LogInformation("Removing existing {Dir}", slot);
            FileRetry.DeleteDirectory(slot, _logger);
        }

        Directory.CreateDirectory(slot);
        ZipFile.ExtractToDirectory(Path.Combine(tempDir, "ui.zip"), slot);

        _logger.LogInformation("Extracted ui (app layer) to {Dir}", slot);

        // A slot that could not be composed must not be left on disk.
        if (!UiComposer.Compose(componentsDir, uiVersion, runtimeId, _logger))
        {
            // The slot is removed before throwing so a half-built UI is never left on disk.
            FileRetry.TryDeleteDirectory(slot, _logger, true, true);
            throw new InvalidOperationException(
                $"Failed to compose UI slot {uiVersion} from runtime {runtimeId}");
        }
    }

    /// <summary>
    /// Extracts a runtime layer into a staging folder beside its store, checks
    /// that the layer's sentinel is at its root, then replaces the store with it.
    /// </summary>
    private void ExtractRuntimeStore(string componentsDir, string tempDir, RuntimeLayer layer)
    {
        // The zip is unpacked into a sibling ".tmp" folder and checked there. A bad layer then
        // never replaces a working store.
        var dest = RuntimeStores.StoreDir(componentsDir, layer.Name, layer.Id);
        var staging = dest + ".tmp";

        // Clears staging left by an earlier run that stopped partway.
        if (Directory.Exists(staging))
            FileRetry.DeleteDirectory(staging, _logger);
        Directory.CreateDirectory(staging);
        ZipFile.ExtractToDirectory(Path.Combine(tempDir, layer.Name + "-runtime.zip"), staging);

        if (!RuntimeStores.IsValid(staging, layer.Name))
            throw new InvalidOperationException(
                $"The {layer.Name} runtime {layer.Id} has no {RuntimeStores.Sentinel(layer.Name)} at its root");

        // Directory.Move needs the destination to be absent.
        if (Directory.Exists(dest))
            FileRetry.DeleteDirectory(dest, _logger);
        Directory.Move(staging, dest);

        _logger.LogInformation(
            "Extracted the {Name} runtime {Id} to {Store}", layer.Name, layer.Id, dest);
    }

    /// <summary>
    /// A cleanup failure is only logged, so it cannot hide the original error or fail an install
    /// that already succeeded.
    /// </summary>
    private void CleanupTempDir(string tempDir)
    {
        try
        {
            if (Directory.Exists(tempDir))
                Directory.Delete(tempDir, recursive: true);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to clean up temp directory {Dir}", tempDir);
        }
    }
}

/// <summary>
/// Phase takes "checking", "downloading", "extracting", "ready" or "error". Percent is set only
/// while downloading, and Error only on "error".
/// </summary>
public sealed class BootstrapStatus
{
    public string Phase { get; init; } = "";
    public int? Percent { get; init; }
    public string? Message { get; init; }
    public string? Error { get; init; }
}
