using System.IO.Compression;
using System.Text.Json;
using DesktopHost.Files;
using Microsoft.Extensions.Logging;
using Filer.Launcher.Models;

namespace Filer.Launcher.Services;

/// <summary>
/// Orchestrates the full update lifecycle: check → download → verify → replace → probation → rollback.
/// </summary>
public sealed class UpdateManager
{
    private readonly ComponentDownloader _downloader;
    private readonly ILogger<UpdateManager> _logger;
    private readonly string _componentsDir;
    private readonly string _rollbackDir;
    private readonly string _componentsJsonPath;
    private readonly string _manifestUrl;
    /// <summary>
    /// The probe can be injected. By default WebViewRuntimeProbe is asked about each Tauri slot
    /// before it goes live.
    /// </summary>
    private readonly Func<string, WebViewRuntime> _webViewRuntimeOf;
    private readonly UpdateSignatures _signatures;

    public UpdateManager(
        ComponentDownloader downloader,
        ILogger<UpdateManager> logger,
        string componentsDir,
        string rollbackDir,
        string componentsJsonPath,
        string manifestUrl,
        UpdateSignatures signatures,
        Func<string, WebViewRuntime>? webViewRuntimeOf = null)
    {
        _signatures = signatures;
        _webViewRuntimeOf = webViewRuntimeOf ?? (slot => WebViewRuntimeProbe.Ask(slot, logger));
        _downloader = downloader;
        _logger = logger;
        _componentsDir = componentsDir;
        _rollbackDir = rollbackDir;
        _componentsJsonPath = componentsJsonPath;
        _manifestUrl = manifestUrl;
    }

    /// <summary>
    /// Fetches the manifest and reports which components have a newer version than the
    /// local state, and whether the resulting set is compatible.
    /// </summary>
    public async Task<UpdateCheckResult> CheckForUpdatesAsync(CancellationToken ct = default)
    {
        _logger.LogInformation("Checking for updates from {Url}", _manifestUrl);
        var manifest = await _downloader.FetchManifestAsync(_manifestUrl, ct);
        var local = ComponentState.Read(_componentsJsonPath);

        var available = new List<UpdateAvailable>();

        // A set already proven bad (rolled back before) is not offered again, so a broken
        // publish can't put the updater in a roll-back-and-re-offer loop.
        if (IsKnownBadSet(manifest, local, out var badMatch))
        {
            _logger.LogWarning(
                "Update check: manifest set ({Set}) was rolled back earlier ({Reason} at {At}) — not offering it",
                badMatch, badMatch!.Reason ?? "unknown", badMatch.At ?? "unknown");
            // A known-bad set offers nothing but is still reported as compatible. NewestUi still
            // says what the server offers.
            return new UpdateCheckResult
            {
                Available = available,
                Compatible = true,
                ManifestProtocol = manifest.ManifestVersion ?? 2,
                NewestUi = NonEmpty(manifest.Ui.Version),
            };
        }

        // Check each component
        CheckComponent("ui", manifest.Ui, local.Ui, available);
        CheckComponent("host", manifest.Host, local.Host, available);
        CheckComponent("ai", manifest.Ai, local.Ai, available);
        // The launcher entry is optional in the manifest, so it is only checked when present.
        if (manifest.Launcher != null)
            CheckComponent("launcher", manifest.Launcher, local.Launcher, available);

        // A candidate whose signature was already refused isn't offered again — a tampered
        // release can't cost a re-download on every check.
        var refused = UpdateSignatures.ReadRefused(UpdateRoot, _logger);
        // ToList takes a copy, so removing from available does not change the sequence being
        // enumerated. Only the exact refused version is dropped, and a later version is offered
        // again.
        foreach (var update in available.Where(a =>
            refused.TryGetValue(a.Component, out var v) && v == a.ToVersion).ToList())
        {
            _logger.LogWarning(
                "Update check: {Component} {Version} was refused for its signature earlier — not offering it",
                update.Component, update.ToVersion);
            available.Remove(update);
        }

        // Check compatibility
        var compatible = CheckCompatibility(manifest, local, available, out var reason);

        _logger.LogInformation("Update check complete: {Count} available, compatible={Compatible}",
            available.Count, compatible);

        return new UpdateCheckResult
        {
            Available = available,
            Compatible = compatible,
            IncompatibleReason = reason,
            // What the server offers right now — lets the UI distinguish "you're on the newest"
            // from "your owner hasn't approved this version yet" (server-mediated delivery).
            ManifestProtocol = manifest.ManifestVersion ?? 2,
            NewestUi = NonEmpty(manifest.Ui.Version),
        };
    }

    /// <summary>
    /// A null or whitespace-only version becomes null.
    /// </summary>
    private static string? NonEmpty(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value;

    /// <summary>
    /// Validates compatibility between updated and existing components.
    /// Returns true if the update set is compatible.
    /// </summary>
    public static bool CheckCompatibility(UpdateManifest manifest, ComponentState local,
        List<UpdateAvailable> available, out string? reason)
    {
        // First, collect target versions (either new version from available, or current local version)
        var uiTarget = GetTargetVersion("ui", local.Ui.Version, available);
        // Each target is the offered version if the component is in available, otherwise the
        // installed one.
        var hostTarget = GetTargetVersion("host", local.Host.Version, available);
        var aiTarget = GetTargetVersion("ai", local.Ai.Version, available);

        // Only the manifest entries of components being updated impose minimums. A component
        // staying put contributes no requirements.
        var uiManifest = available.Any(a => a.Component == "ui") ? manifest.Ui : null;
        var hostManifest = available.Any(a => a.Component == "host") ? manifest.Host : null;

        // UI target's min requirements
        if (uiManifest?.MinHost is { } uiMinHost && ComponentDownloader.CompareVersions(hostTarget, uiMinHost) < 0)
        {
            // For example, UI 2.0 with MinHost 1.5 fails while host's target stays 1.4.
            reason = $"UI {uiTarget} requires Host >= {uiMinHost}, but target Host is {hostTarget}";
            return false;
        }
        if (uiManifest?.MinAi is { } uiMinAi && ComponentDownloader.CompareVersions(aiTarget, uiMinAi) < 0)
        {
            reason = $"UI {uiTarget} requires AI >= {uiMinAi}, but target AI is {aiTarget}";
            return false;
        }

        // Host target's min requirements
        if (hostManifest?.MinUi is { } hostMinUi && ComponentDownloader.CompareVersions(uiTarget, hostMinUi) < 0)
        {
            reason = $"Host {hostTarget} requires UI >= {hostMinUi}, but target UI is {uiTarget}";
            return false;
        }

        // Current-state checks (more conservative): only check against the actual local version
        // when the component is NOT being updated. This prevents a new host with MinUi=1.9.0
        // from being accepted when only host is updating but local UI is still 1.8.0.
        if (hostManifest?.MinUi is { } hostMinUi2 && !available.Any(a => a.Component == "ui")
            && ComponentDownloader.CompareVersions(uiTarget, hostMinUi2) < 0)
        {
            reason = $"Host {hostTarget} requires UI >= {hostMinUi2}, but current UI is {uiTarget}";
            return false;
        }
        if (uiManifest?.MinHost is { } uiMinHost2 && !available.Any(a => a.Component == "host")
            && ComponentDownloader.CompareVersions(hostTarget, uiMinHost2) < 0)
        {
            reason = $"UI {uiTarget} requires Host >= {uiMinHost2}, but current Host is {hostTarget}";
            return false;
        }

        reason = null;
        return true;
    }

    /// <summary>
    /// Returns the target version for a component. If the component is being updated,
    /// returns the new version; otherwise returns the current local version.
    /// </summary>
    private static string GetTargetVersion(string component, string currentVersion, List<UpdateAvailable> available)
    {
        // Only the first entry for a component counts if available holds it twice.
        var update = available.FirstOrDefault(a => a.Component == component);
        return update?.ToVersion ?? currentVersion;
    }

    /// <summary>
    /// Determines the safe update order based on dependencies.
    /// UI should be updated before Host if both are changing (host needs compatible UI).
    /// </summary>
    public static List<string> DetermineUpdateOrder(List<UpdateAvailable> available)
    {
        // Duplicate components collapse, and names other than the four below are left out of the
        // order.
        var components = available.Select(a => a.Component).ToHashSet();
        var order = new List<string>();

        // UI doesn't depend on others, safe first
        if (components.Contains("ui")) order.Add("ui");

        // Host may depend on UI
        if (components.Contains("host")) order.Add("host");

        // AI is independent
        if (components.Contains("ai")) order.Add("ai");

        // Launcher is independent, goes last
        if (components.Contains("launcher")) order.Add("launcher");

        return order;
    }

    /// <summary>
    /// Downloads and applies updates using the integrity-verified path: FetchManifestAsync →
    /// SHA-256-verified download → signature check → backup old files to rollback/{component}/
    /// → extract new files. Throws on any verification failure. Progress is reported via
    /// <paramref name="onProgress"/> per component.
    /// </summary>
    public async Task ApplyUpdatesAsync(string[] components, Action<string, int>? onProgress = null, CancellationToken ct = default)
    {
        var manifest = await _downloader.FetchManifestAsync(_manifestUrl, ct);
        var local = ComponentState.Read(_componentsJsonPath);
        // A unique directory is used per call, and finally always removes it.
        var tempDir = Path.Combine(Path.GetTempPath(), "filer-update-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tempDir);

        try
        {
            for (var i = 0; i < components.Length; i++)
            {
                var component = components[i];

                // Compute progress range for this component's phase and weight by component count
                var componentProgressRange = (int)(100.0 / components.Length);
                var progressBase = (int)(i * 1.0 / components.Length * 100);

                _logger.LogInformation("Updating component: {Component}", component);
                onProgress?.Invoke(component, progressBase);

                var componentManifest = GetComponentManifest(manifest, component);
                // A component without a win-x64 artifact is skipped. Its version stays as it was.
                if (componentManifest == null || !componentManifest.Artifacts.TryGetValue("win-x64", out var artifact))
                {
                    _logger.LogWarning("No win-x64 artifact for component {Component}, skipping", component);
                    continue;
                }

                // Download (with SHA-256 verification)
                var zipName = component + ".zip";
                var zipPath = await _downloader.DownloadAndVerifyAsync(
                    artifact.Url, artifact.Sha256, tempDir, zipName,
                    onProgress: (received, total) =>
                    {
                        // Download phase: scale to ~60% of the component's slice.
                        var componentOverallPercent = (int)(received * 1.0 / total * 60);
                        var aggregatePercent = progressBase + (componentOverallPercent * componentProgressRange / 100);
                        onProgress?.Invoke(component, aggregatePercent);
                    },
                    ct: ct);

                // Null means the SHA-256 did not match. Throwing here ends the whole loop, and
                // components already applied and written stay applied.
                if (zipPath == null)
                    throw new InvalidOperationException($"SHA-256 verification failed for {component}");
                // The signature is checked only after the hash. A refused zip is deleted and
                // recorded, and the exception ends the loop.
                Verified(() => _signatures.CheckComponent(zipPath, component, componentManifest.Version),
                    component, componentManifest.Version, zipPath);

                // The ui goes into its own versioned slot, and its pointer flips only once the slot is complete.
                if (component == "ui")
                {
                    // No runtime id is passed here, so the slot is not composed. ApplyUiVersioned
                    // writes the state itself.
                    ApplyUiVersioned(zipPath, componentManifest.Version, null, local);
                    onProgress?.Invoke(component, progressBase + componentProgressRange);
                    continue;
                }

                // Backup old files (move existing dir to rollback, extract fresh files)
                onProgress?.Invoke(component, progressBase + (int)(60 * componentProgressRange / 100.0));
                var componentDir = Path.Combine(_componentsDir, component);
                var rollbackPath = Path.Combine(_rollbackDir, component);

                // Clean rollback directory for this component
                if (Directory.Exists(rollbackPath))
                    Directory.Delete(rollbackPath, recursive: true);
                // The backup now holds what runs, so an earlier window for this component starts over from it.
                local.Probation?.Components.Remove(component);

                // Move current to rollback.
                if (Directory.Exists(componentDir))
                {
                    if (!Directory.Exists(_rollbackDir))
                        Directory.CreateDirectory(_rollbackDir);
                    // The old directory becomes the backup. The rollback path was emptied just
                    // above, because Directory.Move needs a free destination.
                    MoveDirectory(componentDir, rollbackPath);
                }

                // Extract new files (extraction phase: ~20% of the component's slice)
                onProgress?.Invoke(component, progressBase + (int)(70 * componentProgressRange / 100.0));
                // After the move the live directory is gone, so extraction always starts from an
                // empty directory.
                if (!Directory.Exists(componentDir))
                    Directory.CreateDirectory(componentDir);
                try
                {
                    ZipFile.ExtractToDirectory(zipPath, componentDir, overwriteFiles: true);
                }
                catch
                {
                    // The backup is put back over the partial extraction before the error
                    // propagates. With no earlier install there is no backup, and
                    // RestoreFromRollback changes nothing.
                    RestoreFromRollback(component);
                    throw;
                }

                // Final phase: ~10% of the component's slice
                onProgress?.Invoke(component, progressBase + (int)(90 * componentProgressRange / 100.0));

                // Update state.
                RecordProbation(local, component, ReadVersion(local, component), componentManifest.Version);
                // RecordProbation above read the old version from this same state. The order
                // matters, because this line overwrites that version.
                UpdateComponentVersion(local, component, componentManifest.Version);
                // State is written after each component, so a failure on a later component keeps
                // the earlier ones recorded.
                ComponentState.Write(_componentsJsonPath, local);

                _logger.LogInformation("Component {Component} updated to {Version}", component, componentManifest.Version);

                // Component fully done
                onProgress?.Invoke(component, progressBase + componentProgressRange);
            }

            // Keep the Windows uninstall entry's shown version in step with the ui we
            // just installed.
            UninstallEntry.SetDisplayVersion(local.Ui.Version, _logger);

            // This 100 also covers the progress lost when each component's slice was rounded down.
            onProgress?.Invoke("done", 100);
        }
        finally
        {
            // Cleanup temp
            if (Directory.Exists(tempDir))
            {
                try { Directory.Delete(tempDir, recursive: true); }
                catch (Exception ex) { _logger.LogWarning(ex, "Failed to clean up temp directory"); }
            }
        }
    }

    private static void CheckComponent(string name, ComponentManifest manifest, ComponentVersion local,
        List<UpdateAvailable> available)
    {
        // Equal or older manifest versions are not offered, so a downgrade is never proposed.
        if (ComponentDownloader.CompareVersions(manifest.Version, local.Version) <= 0)
            return;

        // A newer version without a win-x64 artifact is not offered at all.
        if (!manifest.Artifacts.TryGetValue("win-x64", out var artifact))
            return;

        available.Add(new UpdateAvailable
        {
            Component = name,
            FromVersion = local.Version,
            ToVersion = manifest.Version,
            ArtifactUrl = artifact.Url,
            Sha256 = artifact.Sha256,
            Size = artifact.Size,
        });
    }

    private static ComponentManifest? GetComponentManifest(UpdateManifest manifest, string component) => component switch
    {
        "ui" => manifest.Ui,
        "host" => manifest.Host,
        "ai" => manifest.Ai,
        "launcher" => manifest.Launcher,
        _ => null
    };

    private static void UpdateComponentVersion(ComponentState state, string component, string version)
    {
        var cv = component switch
        {
            "ui" => state.Ui,
            "host" => state.Host,
            "ai" => state.Ai,
            "launcher" => state.Launcher,
            _ => throw new ArgumentException("Unknown component: " + component),
        };
        cv.Version = version;
        // The round-trip "o" format records UTC with full precision.
        cv.UpdatedAt = DateTime.UtcNow.ToString("o");
    }

    /// <summary>The marker + list records that make a set-promotion a single commit or nothing.</summary>
    internal const string PendingSetFileName = "set.txt";
    /// <summary>
    /// While this marker exists in pending-updates, no promotion or UI recovery takes anything from
    /// it.
    /// </summary>
    internal const string StagingMarkFileName = "set.staging";

    /// <summary>The components a promotion list (set.txt) names, or null when there is none.</summary>
    private static string[]? ReadListedSet(string setFile) => File.Exists(setFile)
        ? File.ReadAllLines(setFile).Select(l => l.Trim()).Where(l => l.Length > 0).ToArray()
        : null;

    /// <summary>The components of the running session, in promotion order.</summary>
    internal static readonly string[] SessionComponents = ["host", "ai", "ui"];

    /// <summary>
    /// pending-updates sits beside the components directory, in its parent.
    /// </summary>
    private string PendingDir => Path.Combine(UpdateRoot, "pending-updates");

    /// <summary>
    /// The components directory must have a parent. For a root path, GetDirectoryName returns null.
    /// </summary>
    private string UpdateRoot => Path.GetDirectoryName(_componentsDir)!;

    /// <summary>
    /// Runs a signature check on a downloaded file. A refused file is deleted and recorded
    /// as refused, so it is not offered again; the refusal is rethrown.
    /// </summary>
    private void Verified(Action check, string component, string version, string downloaded)
    {
        // Only a signature refusal is handled. Any other exception from the check propagates
        // without deleting the file.
        try
        {
            check();
        }
        catch (UpdateSignatureRefusedException ex)
        {
            _logger.LogError("{Refusal}", ex.Message);
            // The file is removed before the refusal is recorded, so a later promotion cannot pick
            // up the refused file.
            DesktopHost.Files.FileRetry.TryDeleteFile(downloaded, _logger, true);
            UpdateSignatures.RecordRefused(UpdateRoot, component, version, _logger);
            throw;
        }
    }

    /// <summary>
    /// Downloads update artifacts to the pending-updates directory without applying them.
    /// Call ApplyPendingUpdates() later (e.g. on next launch) to complete the update.
    ///
    /// <para>The files written here form a staged candidate that only becomes live in
    /// <see cref="ApplyPendingUpdates"/>; they are never swapped into the running set here.</para>
    /// </summary>
    public async Task DownloadPendingAsync(string component, Action<string, int>? onProgress = null, CancellationToken ct = default)
    {
        // The manifest is fetched on every call, so StageUpdatesAsync fetches it once per
        // component.
        var manifest = await _downloader.FetchManifestAsync(_manifestUrl, ct);
        var componentManifest = GetComponentManifest(manifest, component);
        if (componentManifest == null || !componentManifest.Artifacts.TryGetValue("win-x64", out var artifact))
        {
            _logger.LogWarning("No win-x64 artifact for component {Component}, skipping", component);
            return;
        }

        // This is the same directory as PendingDir.
        var pendingDir = Path.Combine(Path.GetDirectoryName(_componentsDir)!, "pending-updates");
        if (!Directory.Exists(pendingDir))
            Directory.CreateDirectory(pendingDir);

        // Track version metadata alongside the downloaded zip
        var pendingZip = Path.Combine(pendingDir, component + ".zip");
        // The .version file is written only after verification. A matching one therefore marks a
        // finished zip.
        var pendingMeta = Path.Combine(pendingDir, component + ".version");

        // A component split into a native runtime package needs that package too before the
        // download counts as complete — the zip alone may be on disk while the runtime sidecar
        // is not. Remember what the set points at so the skip below can tell "complete" from
        // "cached".
        var runtimeSidecar = pendingZip + ".runtime";
        // There are three outcomes. Unusable throws, Found makes the component split, and anything
        // else means it has no separate runtime.
        var runtimeLookup = UpdateManifest.TryGetRuntime(manifest, componentManifest, out var runtimeLayer);
        if (runtimeLookup == RuntimeLookup.Unusable)
            throw new InvalidOperationException(
                $"{component} v{componentManifest.Version} needs the runtime layer '{componentManifest.Runtime}', which this launcher cannot fetch from the manifest");
        if (runtimeLookup == RuntimeLookup.Found
            && !RuntimeLayer.CanCarry(component, runtimeLayer!.Name))
            throw new InvalidOperationException(
                $"{component} cannot run on the runtime layer '{runtimeLayer.Name}'");
        // Only a split component gets a runtime store and a .runtime sidecar.
        var isSplit = runtimeLookup == RuntimeLookup.Found;

        var zipAlreadyCurrentForTarget = false;
        // Both the zip and its .version must exist. A zip without .version is treated as
        // unfinished and downloaded again.
        if (File.Exists(pendingZip) && File.Exists(pendingMeta))
        {
            // This is an exact string match after trimming, not a version comparison.
            var stagedVersion = (await File.ReadAllTextAsync(pendingMeta, ct)).Trim();
            zipAlreadyCurrentForTarget = stagedVersion == componentManifest.Version;
        }

        // The target set needs none of our work, or we're done: its zip is staged AND (if it
        // carries a runtime) its runtime package is in place.
        if (zipAlreadyCurrentForTarget && (!isSplit || File.Exists(runtimeSidecar)))
        {
            _logger.LogInformation(
                "Pending update already downloaded for {Component} v{Version}, skipping",
                component, componentManifest.Version);
            onProgress?.Invoke(component, 100);
            return;
        }

        // Any other case means a fresh zip — and one pointing at a different runtime must
        // not inherit a sidecar an earlier download left behind. A zip that stayed because
        // only its sidecar is missing keeps the sidecar being repaired below.
        if (!zipAlreadyCurrentForTarget)
        {
            // DeleteFileWithRetry throws if the zip survives, so a stale zip is never kept for a
            // new version.
            if (File.Exists(pendingZip))
                DeleteFileWithRetry(pendingZip);
            DesktopHost.Files.FileRetry.TryDeleteFile(runtimeSidecar, _logger);
        }
        else
        {
            _logger.LogInformation(
                "Pending zip for {Component} v{Version} is already current, but its runtime sidecar is missing — " +
                "fetching the runtime before treating this download as complete",
                component, componentManifest.Version);
        }

        // The native runtime package the component runs on. Fetched, verified
        // and stored BEFORE the zip finishes, so a component can never go live without it.
        if (isSplit)
        {
            var store = RuntimeStores.StoreDir(_componentsDir, runtimeLayer!.Name, runtimeLayer.Id);
            // A store that is already valid is reused across components and sets without
            // downloading.
            if (!RuntimeStores.IsValid(store, runtimeLayer.Name))
            {
                // The staging directory is named after the layer, so two layers never share one.
                var staging = Path.Combine(pendingDir, runtimeLayer.Name + "-runtime-staging");
                Directory.CreateDirectory(staging);
                try
                {
                    _logger.LogInformation(
                        "Downloading the {Name} runtime {Id} ({Size} bytes)",
                        runtimeLayer.Name, runtimeLayer.Id, runtimeLayer.Artifact.Size);
                    // No version gate: the verified file sits in the staging directory, so a
                    // re-download after a partial failure is harmless. The zip name carries
                    // the layer so two layers can't overwrite each other.
                    var runtimeZip = await _downloader.DownloadAndVerifyAsync(
                        runtimeLayer.Artifact.Url, runtimeLayer.Artifact.Sha256, staging,
                        runtimeLayer.Name + "-runtime.zip", ct: ct);
                    if (runtimeZip == null)
                        throw new InvalidOperationException(
                            "The " + runtimeLayer.Name + " runtime download failed verification");
                    // A refused runtime is recorded against the component and its version. That
                    // component version is then not offered again.
                    Verified(
                        () => _signatures.CheckRuntime(runtimeZip, runtimeLayer.Name, runtimeLayer.Id),
                        component, componentManifest.Version, runtimeZip);

                    // Extract next to the store first and move it in only once it is valid.
                    var tmp = store + ".tmp";
                    // Leftover ".tmp" from an interrupted extraction is cleared first.
                    // RuntimeStores.Sweep never removes it.
                    if (Directory.Exists(tmp))
                        DeleteDirectoryWithRetry(tmp);
                    // The destination was just cleared, so extraction needs no overwrite.
                    ZipFile.ExtractToDirectory(runtimeZip, tmp);
                    // The store must carry its sentinel at the root, or it is not a complete
                    // runtime.
                    if (!RuntimeStores.IsValid(tmp, runtimeLayer.Name))
                        throw new InvalidOperationException(
                            $"The {runtimeLayer.Name} runtime {runtimeLayer.Id} has no " +
                            $"{RuntimeStores.Sentinel(runtimeLayer.Name)} at its root");
                    // A store directory that exists without its sentinel is replaced whole.
                    if (Directory.Exists(store))
                        DeleteDirectoryWithRetry(store);
                    // Both paths share a parent, so the store appears complete in one rename.
                    Directory.Move(tmp, store);
                }
                finally
                {
                    // Staging is removed on success and on failure, taking the runtime zip with
                    // it. A retry downloads it again.
                    DesktopHost.Files.FileRetry.TryDeleteDirectory(staging, _logger, false, true);
                }
            }
            else
            {
                _logger.LogInformation(
                    "The {Name} runtime {Id} is already present — skipping a {Size} byte download",
                    runtimeLayer.Name, runtimeLayer.Id, runtimeLayer.Artifact.Size);
            }

            // Committed last, so a finished set re-checks as complete from the files on disk.
            File.WriteAllText(runtimeSidecar, RuntimeStores.Format(runtimeLayer.Name, runtimeLayer.Id));
        }

        // The zip was already current and only the sidecar was missing, so nothing more needs
        // downloading.
        if (zipAlreadyCurrentForTarget)
        {
            // The runtime sidecar was backfilled above; report done without a pointless re-download.
            onProgress?.Invoke(component, 100);
            _logger.LogInformation(
                "Pending update for {Component} v{Version} is now complete (runtime sidecar backfilled)",
                component, componentManifest.Version);
            return;
        }

        _logger.LogInformation("Downloading pending update for {Component} v{Version}", component, componentManifest.Version);
        onProgress?.Invoke(component, 0);

        var zipPath = await _downloader.DownloadAndVerifyAsync(
            artifact.Url, artifact.Sha256, pendingDir, component + ".zip",
            version: componentManifest.Version,
            onProgress: (received, total) =>
            {
                // Download phase: ~90% of the total progress
                var percent = (int)(received * 1.0 / total * 90);
                onProgress?.Invoke(component, percent);
            },
            ct: ct);

        if (zipPath == null)
            throw new InvalidOperationException($"SHA-256 verification failed for {component}");
        // A refused candidate is deleted here, so a tampered zip can't linger in
        // pending-updates for a later promotion pass.
        Verified(() => _signatures.CheckComponent(zipPath, component, componentManifest.Version),
            component, componentManifest.Version, zipPath);

        // The .version file is written last. Its presence marks the zip finished, and its write
        // time is what StagedFor measures.
        await File.WriteAllTextAsync(pendingMeta, componentManifest.Version, ct);

        onProgress?.Invoke(component, 100);
        _logger.LogInformation("Pending update downloaded for {Component} v{Version}", component, componentManifest.Version);
    }

    /// <summary>
    /// Stages an update set for the next promotion: the set.staging marker goes
    /// down first, so nothing staged so far can be promoted while this runs; each component is
    /// downloaded through <see cref="DownloadPendingAsync"/>; then set.txt lists the staged
    /// components and the marker goes. An interrupted or failed staging keeps the marker, so the
    /// running set stays until a staging completes.
    /// </summary>
    public async Task StageUpdatesAsync(string[] components, Action<string, int>? onProgress = null, CancellationToken ct = default)
    {
        var pendingDir = PendingDir;
        Directory.CreateDirectory(pendingDir);
        var marker = Path.Combine(pendingDir, StagingMarkFileName);
        var setFile = Path.Combine(pendingDir, PendingSetFileName);
        // The marker goes down before the old set.txt is removed. No promotion can then pair the
        // old list with a half-written new stage.
        await File.WriteAllTextAsync(marker, DateTime.UtcNow.ToString("o"), ct);
        if (File.Exists(setFile))
            DeleteFileWithRetry(setFile);

        // Components are downloaded one at a time. A throw leaves the marker in place, so nothing
        // promotes until a later staging completes.
        foreach (var component in components)
            await DownloadPendingAsync(component, onProgress, ct);

        // Only what actually has a zip is listed: a component the manifest had no artifact for
        // would otherwise hold the whole set back as incomplete.
        var staged = components.Where(c => File.Exists(Path.Combine(pendingDir, c + ".zip"))).ToArray();
        // The list is written before the marker is removed. A crash between the two leaves the
        // marker, and nothing is promoted.
        await File.WriteAllLinesAsync(setFile, staged, ct);
        DeleteFileWithRetry(marker);
        _logger.LogInformation("Update set staged: {Components}", string.Join(",", staged));
    }

    /// <summary>
    /// Promotes a downloaded update as ONE ordered set — and only as a set:
    /// a set.staging marker means an update is still staging and the present set
    /// remains active; a listed set (set.txt) is promoted only complete, and what it already
    /// swapped is restored when a later component fails.
    /// </summary>
    public PromotionResult ApplyPendingUpdates()
    {
        var pendingDir = PendingDir;

        if (!Directory.Exists(pendingDir))
            return PromotionResult.Nothing;

        // An update still staging is never promoted: the next boot would otherwise drain
        // whatever the interrupted staging had written so far.
        if (File.Exists(Path.Combine(pendingDir, StagingMarkFileName)))
        {
            _logger.LogInformation("An update set is still being staged — keeping the running set");
            return PromotionResult.Nothing;
        }

        var local = ComponentState.Read(_componentsJsonPath);

        // Read the promotion list set.txt records — recorded once the whole set finished
        // downloading, so a drain never commits only the part of a set that already exists.
        var setFile = Path.Combine(pendingDir, PendingSetFileName);
        // An empty set.txt gives an empty list, not null. That set promotes nothing, and set.txt
        // is then deleted.
        var listed = ReadListedSet(setFile);

        // A listed set is promoted ONLY complete: a missing file is a torn drain
        // or an interrupted copy-up, so applying the rest would commit a partial set and lose
        // the evidence. The stage stays for the next attempt. A pre-marker stage keeps its
        // historical behavior (ui only).
        string[] components;
        if (listed != null)
        {
            // Only the zips are checked here. Missing .version or sidecar files surface during the
            // apply.
            var missing = listed.Where(c => !File.Exists(Path.Combine(pendingDir, c + ".zip"))).ToArray();
            if (missing.Length > 0)
            {
                _logger.LogWarning(
                    "Staged update set not promoted — missing {Missing}; keeping the running set",
                    string.Join(",", missing));
                return PromotionResult.Nothing;
            }
            components = listed;
        }
        else
        {
            // Without a list, only ui.zip is taken. Any other staged zip waits.
            components = File.Exists(Path.Combine(pendingDir, "ui.zip"))
                ? ["ui"]
                : Array.Empty<string>();
        }
        // Session components first (host, ai), then any others in ordinal order, ui last.
        var promotable = SessionComponents.Where(c => c != "ui" && components.Contains(c))
            .Concat(components.Where(c => !SessionComponents.Contains(c)).OrderBy(c => c, StringComparer.Ordinal))
            .ToList();
        // For example, a list of ui, launcher, host promotes as host, launcher, ui.
        if (components.Contains("ui"))
            promotable.Add("ui"); // host before ui
        // This is measured before promotion, because the .version files of promoted components are
        // deleted below.
        var stagedFor = StagedFor(pendingDir, promotable, DateTime.UtcNow);
        var promoted = false;
        var succeeded = new List<string>();
        var promotedLog = new List<PromotedComponent>();
        PromotionFailure? failure = null;

        foreach (var component in promotable)
        {
            var zipFile = Path.Combine(pendingDir, component + ".zip");
            if (!File.Exists(zipFile))
                continue;

            var versionFile = Path.Combine(pendingDir, component + ".version");
            var version = File.Exists(versionFile) ? File.ReadAllText(versionFile).Trim() : "unknown";

            _logger.LogInformation("Applying pending update: {Component} v{Version}", component, version);
            // The from-version is read before TryApplyPending changes the state.
            var fromVersion = ReadVersion(local, component);

            var error = TryApplyPending(component, zipFile, version, local);
            if (error != null)
            {
                // Only the first failure is reported.
                failure ??= new PromotionFailure(component, version, error.GetType().Name);

                if (listed == null)
                    continue; // historical ui-only stage: a host failure never blocked the UI

                // A listed set promotes whole or not at all: put back what was already swapped.
                foreach (var done in succeeded.Where(c => c != "ui"))
                    RestoreFromRollback(done);
                _logger.LogWarning(
                    "Staged update set not promoted — {Component} failed; restored {Restored}",
                    component, succeeded.Count == 0 ? "nothing" : string.Join(",", succeeded));
                // This path does not write local, so in-memory version and runtime changes for the
                // restored components are not persisted here. All zips stay for the next attempt.
                return new PromotionResult([], failure);
            }

            succeeded.Add(component);
            promotedLog.Add(new PromotedComponent(component, fromVersion, version));
            promoted = true;
        }

        // Persist once, after the whole set, so a partially-applied set that fell back keeps
        // what the live set still runs.
        if (promoted)
        {
            // When ui was in the set, ApplyUiVersioned has already written this same state object.
            // This write repeats it with the rest included.
            ComponentState.Write(_componentsJsonPath, local);
            UninstallEntry.SetDisplayVersion(local.Ui.Version, _logger);
            // The sweep comes after the write, so the new runtimes are referenced and the previous
            // ones are kept as PreviousRuntime.
            RuntimeStores.SweepUnreferenced(_componentsDir, local, _logger);
        }

        // Only promoted components' files are removed. A failed one keeps its zip for a retry.
        foreach (var done in succeeded)
        {
            var zipFile = Path.Combine(pendingDir, done + ".zip");
            DesktopHost.Files.FileRetry.TryDeleteFile(zipFile, _logger);
            DesktopHost.Files.FileRetry.TryDeleteFile(Path.Combine(pendingDir, done + ".version"), _logger);
            // A runtime sidecar has no use once its component is live.
            DesktopHost.Files.FileRetry.TryDeleteFile(zipFile + ".runtime", _logger);
        }

        // The set marker goes once the stage is consumed.
        if (listed != null)
            DesktopHost.Files.FileRetry.TryDeleteFile(setFile, _logger);

        // Remove pending-updates only when it is actually empty. A failed promotion leaves
        // evidence behind and waits for the next startup retry; forcing the directory away
        // would erase the retry state before the next attempt reaches the promotion step.
        DesktopHost.Files.FileRetry.TryDeleteDirectory(pendingDir, _logger, false, false);

        // StagedFor is reported on failure too.
        return new PromotionResult(promotedLog, failure) { StagedFor = stagedFor };
    }

    /// <summary>
    /// How long the oldest staged file of the given components has been waiting in
    /// pending-updates; null when none of them is staged.
    /// </summary>
    internal static TimeSpan? StagedFor(string pendingDir, IEnumerable<string> components, DateTime nowUtc)
    {
        // The oldest .version write time among the components decides the result.
        DateTime? oldest = null;
        foreach (var componentName in components)
        {
            var versionFile = Path.Combine(pendingDir, componentName + ".version");
            if (!File.Exists(versionFile))
                continue;
            var staged = File.GetLastWriteTimeUtc(versionFile);
            if (oldest == null || staged < oldest)
                oldest = staged;
        }

        // None of the components has a .version file, so there is no age to report.
        if (oldest == null)
            return null;

        var age = nowUtc - oldest.Value;
        // For example, files written at 10:00 and 12:00 with now at 13:00 give 3 hours. A clock
        // set back gives zero, not a negative age.
        return age < TimeSpan.Zero ? TimeSpan.Zero : age;
    }

    /// <summary>
    /// Applies one already-downloaded pending update to its live component directory.
    /// Extracted so ApplyPendingUpdates handles a FAILED staged update without letting one
    /// bad zip take the whole launcher down. Kept side-effect-contained: the caller owns the
    /// state write and pending-updates cleanup, and skips the cleanup when this returns an
    /// error so the pending files survive for the next attempt.
    ///
    /// Returns null on success, the caught exception on failure.
    /// </summary>
    private Exception? TryApplyPending(string component, string zipFile, string version, ComponentState local)
    {
        var componentDir = Path.Combine(_componentsDir, component);
        var rollbackPath = Path.Combine(_rollbackDir, component);

        try
        {
            // The ui sidecar is read inside the call. An unreadable sidecar throws before anything
            // is extracted.
            if (component == "ui")
            {
                // The ui goes into its own versioned slot; its runtime id, if any, comes from
                // the sidecar next to the zip.
                ApplyUiVersioned(zipFile, version, ReadPendingRuntime(zipFile, component)?.id, local);
            }
            else
            {
                // Read the runtime sidecar before touching the live directory, so an
                // unreadable one fails before anything is swapped.
                var pendingRuntime = ReadPendingRuntime(zipFile, component);

                // Backup current.
                if (Directory.Exists(rollbackPath))
                    Directory.Delete(rollbackPath, recursive: true);
                // The backup now holds what runs, so an earlier window for this component starts over from it.
                local.Probation?.Components.Remove(component);
                // Any older backup was deleted just above. Moving the live directory is what makes
                // this component's rollback possible.
                if (Directory.Exists(componentDir))
                {
                    if (!Directory.Exists(_rollbackDir))
                        Directory.CreateDirectory(_rollbackDir);
                    // This throws if the move cannot complete, so a half-moved directory is not
                    // extracted over.
                    MoveDirectoryWithRetry(componentDir, rollbackPath);
                }

                // Install new. If extraction fails part-way, the half-written componentDir
                // would otherwise shadow the rollback — so restore from rollback before
                // reporting the failure.
                if (!Directory.Exists(componentDir))
                    Directory.CreateDirectory(componentDir);
                try
                {
                    ZipFile.ExtractToDirectory(zipFile, componentDir, overwriteFiles: true);
                }
                catch
                {
                    // Only an extraction failure restores here. A failure after extraction leaves
                    // the new files live and is reported through the return value.
                    RestoreFromRollback(component);
                    throw;
                }

                // RecordProbation reads the version before UpdateComponentVersion replaces it.
                RecordProbation(local, component, ReadVersion(local, component), version);
                UpdateComponentVersion(local, component, version);

                // The old runtime becomes the probation way back; the new one is the
                // sidecar's, or none.
                var stateComponent = ComponentOf(local, component);
                // The old runtime becomes PreviousRuntime, which is null on a first install. A
                // rollback restores Runtime from it.
                stateComponent.PreviousRuntime = stateComponent.Runtime;
                // A component staged without a sidecar ends up with no runtime.
                stateComponent.Runtime = pendingRuntime is { } rt
                    ? RuntimeStores.Format(rt.name, rt.id)
                    : null;
            }

            _logger.LogInformation("Pending update applied: {Component} v{Version}", component, version);
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to apply pending update for {Component}", component);
            // Every exception becomes the return value, so one bad zip does not stop the caller.
            return ex;
        }
    }

    /// <summary>
    /// Moves a component's rollback dir back over its live dir, for when a staged set failed
    /// part-way: the set promotes whole or not at all, and every other component
    /// it already swapped must go back to what the live set runs.
    /// </summary>
    private void RestoreFromRollback(string component)
    {
        var componentDir = Path.Combine(_componentsDir, component);
        var rollbackPath = Path.Combine(_rollbackDir, component);
        // With no backup there is nothing to restore, and the live directory stays as it is.
        if (!Directory.Exists(rollbackPath))
            return;

        try
        {
            // The move needs a free destination, so the live directory goes first.
            if (Directory.Exists(componentDir))
                Directory.Delete(componentDir, recursive: true);
            MoveDirectoryWithRetry(rollbackPath, componentDir);
            _logger.LogInformation("Restored {Component} from rollback after a failed set promotion", component);
        }
        catch (Exception restoreEx)
        {
            // Failures are only logged. Callers carry on with the rest of their cleanup.
            _logger.LogError(restoreEx, "Could not restore {Component} from rollback", component);
        }
    }

    /// <summary>
    /// Moves a directory from one place to another, creating the destination's parent first.
    /// </summary>
    private static void MoveDirectory(string source, string destination)
    {
        // Directory.Move does not create the destination's parent directory.
        var parent = Path.GetDirectoryName(destination);
        if (!string.IsNullOrEmpty(parent) && !Directory.Exists(parent))
            Directory.CreateDirectory(parent);

        // Directory.Move throws if the destination exists. Callers clear the rollback path first.
        Directory.Move(source, destination);
    }

    /// <summary>
    /// <see cref="MoveDirectory"/>, retried and verified through FileRetry:
    /// create the parent, then move. An exhausted move throws rather than reporting a
    /// promotion that left the directory behind.
    /// </summary>
    private void MoveDirectoryWithRetry(string source, string destination)
    {
        var parent = Path.GetDirectoryName(destination);
        if (!string.IsNullOrEmpty(parent) && !Directory.Exists(parent))
            Directory.CreateDirectory(parent);
        // FileRetry.MoveDirectory throws when the move does not complete.
        FileRetry.MoveDirectory(source, destination, _logger);
    }

    /// <summary>
    /// Deletes a file, retrying transient lock errors.
    /// Throws when the file survives, so a consume step reports failure instead of leaving
    /// a marker that marks an already-promoted update as pending again.
    /// </summary>
    internal void DeleteFileWithRetry(string path) => FileRetry.DeleteFile(path, _logger);

    /// <summary>
    /// Replaces the ui by (1) extracting the new bundle into a versioned slot
    /// (<c>ui-versions/{version}</c>) next to the live one — never over it — and (2) flipping
    /// the state pointer ONLY after the slot is complete and ready to mount. A failure at any
    /// step leaves the live slot and pointer untouched; a failed promotion removes the
    /// partial slot.
    ///
    /// <para>When a runtime id is given, the slot is composed from that runtime before the
    /// completeness check.</para>
    /// </summary>
    private void ApplyUiVersioned(string zipFile, string version, string? runtimeId, ComponentState local)
    {
        // Already live → never rewrite the slot the running page may be loading from.
        var slotDir = UiSlots.SlotDir(_componentsDir, version);
        // Both conditions are needed. A matching pointer over an incomplete slot is extracted
        // again.
        if (local.Ui.Version == version && UiSlots.IsComplete(slotDir))
        {
            _logger.LogInformation("UI v{Version} already active (pointer matches, slot complete) — skipping re-extract", version);
            return;
        }

        // A half-extracted slot from an interrupted promotion is removed; the outer zip
        // re-extracts on every promotion attempt, so nothing valid is lost here.
        if (Directory.Exists(slotDir))
            DeleteDirectoryWithRetry(slotDir);
        // The slot starts empty, so files left by an earlier attempt cannot make it pass as
        // complete.
        Directory.CreateDirectory(slotDir);
        ZipFile.ExtractToDirectory(zipFile, slotDir, overwriteFiles: true);

        // Compose BEFORE the completeness check, so the check covers the composed files too.
        if (!string.IsNullOrEmpty(runtimeId) && !UiComposer.Compose(_componentsDir, version, runtimeId, _logger))
        {
            // The partial slot is removed, and the pointer and state are not touched.
            DesktopHost.Files.FileRetry.TryDeleteDirectory(slotDir, _logger, true, true);
            throw new InvalidOperationException(
                "Failed to compose UI slot " + version + " from runtime " + runtimeId);
        }

        // Gate the flip on the slot's completeness: an incomplete slot cannot mount.
        if (!UiSlots.IsComplete(slotDir))
        {
            // The declaration is read again only to explain the failure: either its problem or its
            // required list.
            var descriptor = UiSlotDescriptor.Read(slotDir, out var reason);
            var why = descriptor == null
                ? reason
                : "it needs " + string.Join(", ", descriptor.Required);
            DesktopHost.Files.FileRetry.TryDeleteDirectory(slotDir, _logger, true, true);
            throw new InvalidOperationException($"staged UI bundle v{version} is incomplete ({why})");
        }

        // A Tauri bundle without a WebView2 runtime opens empty. Refuse the slot here: the
        // live ui keeps running.
        if (UiSlotDescriptor.Read(slotDir, out _)?.Kind == "tauri"
            && _webViewRuntimeOf(slotDir) == WebViewRuntime.Missing)
        {
            DesktopHost.Files.FileRetry.TryDeleteDirectory(slotDir, _logger, true, true);
            throw new WebViewRuntimeMissingException(version);
        }

        // Preserve the CURRENT ui version before the pointer flips so a post-update
        // regression can flip back. Only on a real change (pointer matching
        // this version was skipped above); never on a first-run/garbage pointer.
        if (!string.IsNullOrEmpty(local.Ui.Version) && local.Ui.Version != "0.0.0" && local.Ui.Version != version)
            local.Ui.PreviousVersion = local.Ui.Version;

        // The old version is read from the state before UpdateComponentVersion replaces it.
        RecordProbation(local, "ui", local.Ui.Version, version);
        // From here on, everything that finds the UI through the state sees the new version.
        UpdateComponentVersion(local, "ui", version);
        // The pointer flip is the only thing that makes this version visible.
        ComponentState.Write(_componentsJsonPath, local);
        // The shown version must move WITH the pointer.
        UninstallEntry.SetDisplayVersion(local.Ui.Version, _logger);
        // Sweep only after the pointer is written, so the live slot and runtime are referenced.
        UiSlots.Sweep(_componentsDir, local, _logger);
        // This runs after UiSlots.Sweep, so only the markers of the slots that survived keep their
        // stores.
        RuntimeStores.SweepUnreferenced(_componentsDir, local, _logger);
        _logger.LogInformation("UI updated to v{Version} (versioned slot, pointer flipped)", version);
    }

    /// <summary>
    /// Fallback: if a DOWNLOADED ui update was never promoted (a crash
    /// between "download finished" and the pointer flip) while the pointer still serves an
    /// older version, stage the pending ui into its versioned slot and flip NOW, before the
    /// UI launches — so a downloaded update shows on the next start instead of being lost.
    /// A recovery failure keeps the pending zip for the next boot.
    /// </summary>
    public UiRecoveryOutcome RecoverUiIfNeeded()
    {
        var pendingDir = Path.Combine(Path.GetDirectoryName(_componentsDir)!, "pending-updates");
        var pendingZip = Path.Combine(pendingDir, "ui.zip");

        if (!File.Exists(pendingZip))
            return UiRecoveryOutcome.NotNeeded;

        // A set still staging, or a listed set with more than the ui, is promoted only as a set.
        if (File.Exists(Path.Combine(pendingDir, StagingMarkFileName)))
            return UiRecoveryOutcome.NotNeeded;
        // A listed set of ui alone, or an empty list, falls through to recovery.
        if (ReadListedSet(Path.Combine(pendingDir, PendingSetFileName)) is { } listed && listed.Any(c => c != "ui"))
            return UiRecoveryOutcome.NotNeeded;

        var versionFile = Path.Combine(pendingDir, "ui.version");
        var runtimeSidecar = pendingZip + ".runtime";
        var version = File.Exists(versionFile) ? File.ReadAllText(versionFile).Trim() : "unknown";

        var local = ComponentState.Read(_componentsJsonPath);
        // The pointer matches and the slot is complete, so the zip was already promoted and only
        // its files are left.
        if (local.Ui.Version == version && UiSlots.IsComplete(UiSlots.SlotDir(_componentsDir, version)))
        {
            // Already promoted (pointer matches, slot complete) — stale leftovers; clean up.
            DesktopHost.Files.FileRetry.TryDeleteFile(pendingZip, _logger);
            DesktopHost.Files.FileRetry.TryDeleteFile(versionFile, _logger);
            DesktopHost.Files.FileRetry.TryDeleteFile(runtimeSidecar, _logger);
            return UiRecoveryOutcome.NotNeeded;
        }

        _logger.LogWarning(
            "Pending ui v{Version} not applied — staging it into its versioned slot before launch (ISSUE-216)", version);

        try
        {
            // ApplyUiVersioned writes the state and sweeps. On failure it throws before the
            // pointer moves.
            ApplyUiVersioned(pendingZip, version, ReadPendingRuntime(pendingZip, "ui")?.id, local);
            // The pending files are deleted only after the state is written. A crash in between is
            // cleaned up by the check above on the next boot.
            DesktopHost.Files.FileRetry.TryDeleteFile(pendingZip, _logger);
            DesktopHost.Files.FileRetry.TryDeleteFile(versionFile, _logger);
            DesktopHost.Files.FileRetry.TryDeleteFile(runtimeSidecar, _logger);
            return UiRecoveryOutcome.Recovered;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "ui recovery failed for pending v{Version} — keeping pending for next boot", version);
            // Keep the pending zip so a later launch can retry once the cause clears.
            return UiRecoveryOutcome.RecoveryFailed;
        }
    }

    /// <summary>
    /// Deletes a directory, retrying when the delete fails. Throws when the directory
    /// survives, so a failed delete surfaces instead of the caller reporting a completed
    /// apply/clean up on top of a half-applied state.
    /// </summary>
    private void DeleteDirectoryWithRetry(string path) => FileRetry.DeleteDirectory(path, _logger);

    /// <summary>
    /// Generation of the UI, recorded with each probation window.
    /// </summary>
    public int UiGeneration { get; set; }

    /// <summary>
    /// True while an update set is on probation.
    /// </summary>
    public bool HasPendingProbation => ComponentState.Read(_componentsJsonPath).Probation != null;

    /// <summary>Reads current state. Thin, no locking (the launcher is single-instance-ish).</summary>
    public ComponentState ReadState() => ComponentState.Read(_componentsJsonPath);

    /// <summary>
    /// Opens (or extends) a probation window for <paramref name="component"/> going
    /// <paramref name="from"/> → <paramref name="to"/>. Only a strict upgrade of a REAL prior
    /// version opens one — a first install is not a regression to measure.
    /// </summary>
    public void RecordProbation(ComponentState local, string component, string from, string to)
    {
        // A launcher change has nothing it could regress against, so it never
        // opens probation.
        if (component is "launcher")
            return;

        // No regression baseline → nothing to measure. A first install and an EMPTY "from" both
        // mean "there was no version": both leave Probation untouched.
        if (string.IsNullOrEmpty(from) || from == "0.0.0")
            return;
        // Re-applying the same version opens no window.
        if (from == to)
            return;

        // The first component opens the window with the current time. Later components join it
        // without resetting StartedAt.
        local.Probation ??= new UpdateProbation
        {
            StartedAt = DateTime.UtcNow.ToString("o"),
            UiGeneration = UiGeneration,
        };

        // For example, 1.0→1.1 and then 1.1→1.2 inside one window records From 1.0 and To 1.2.
        if (local.Probation.Components.TryGetValue(component, out var existing))
        {
            // Keep the ORIGINAL From — a second update mid-window must not lose the version
            // that was confirmed healthy before this probation started.
            existing.To = to;
        }
        else
        {
            local.Probation.Components[component] = new ProbationComponent { From = from, To = to };
        }
        // The generation is refreshed on every record, so it reflects the latest change in the
        // window.
        local.Probation.UiGeneration = UiGeneration;

        _logger.LogInformation(
            "Probation: {Component} {From} → {To} (set pending verification)",
            component, from, to);
    }

    /// <summary>
    /// Clears probation AND the last-rollback flag once a ready UI proves the
    /// set it is running. Returns true if anything was cleared.
    /// </summary>
    public bool ClearProbation()
    {
        var state = ComponentState.Read(_componentsJsonPath);
        // A clean state is left alone, with no write.
        if (state.Probation == null && state.LastRollback == null)
            return false;

        if (state.Probation != null)
            _logger.LogInformation("Probation cleared: set {Set} verified by a ready UI", state.CurrentSet());
        // Both are cleared in one write.
        state.Probation = null;
        state.LastRollback = null;
        ComponentState.Write(_componentsJsonPath, state);
        return true;
    }

    /// <summary>
    /// True when the manifest's set is one already proven bad (rolled back).
    /// Callers then refuse to offer or install it again, so a broken publish
    /// cannot put the updater into a roll-back-and-re-download loop.
    /// </summary>
    public static bool IsKnownBadSet(UpdateManifest manifest, ComponentState local, out VersionSet? match)
    {
        // Only ui, host and ai form the set. The launcher's version plays no part in matching.
        var target = new VersionSet
        {
            Ui = manifest.Ui.Version,
            Host = manifest.Host.Version,
            Ai = manifest.Ai.Version,
        };
        // The comparison is whatever VersionSet.SameVersionsAs defines. Reason and At are not part
        // of the target.
        match = local.BadSets.FirstOrDefault(b => b.SameVersionsAs(target));
        return match != null;
    }

    /// <summary>
    /// Rolls the ENTIRE untested set back as one unit: host/ai dirs swap back through
    /// rollback/, ui's POINTER flips back to its untouched slot, the probation set is recorded
    /// as known-bad, and probation clears. Slots and stores are swept only AFTER the recovery
    /// target is committed.
    /// Throws when a rollback source is missing — a set that cannot be fully restored must
    /// not be declared rolled back, or the launcher would run a mixed set while telling
    /// itself it is safe.
    /// </summary>
    public RollbackRecord? RollbackProbationSet(string reason)
    {
        var state = ComponentState.Read(_componentsJsonPath);
        var probation = state.Probation;
        if (probation == null || probation.Components.Count == 0)
        {
            _logger.LogInformation("RollbackProbationSet: nothing on probation — no-op");
            return null;
        }

        // Verify EVERY prerequisite before mutating anything. Late verification
        // would mean a host we just swapped back while ui's slot turned out absent —
        // a half-rolled-back set, claimed as rolled back. (host/ai roll back BY MOVING
        // the backup away, so re-running after a failure would not find it anymore by
        // design; the set IS committed once they're back.)
        var missing = new List<string>();
        // Every source is checked before anything changes, so a missing one throws with the state
        // untouched.
        foreach (var (name, pc) in probation.Components)
        {
            switch (name)
            {
                case "ui":
                    // ui rolls back by pointer only, so its From slot must still be complete.
                    if (!UiSlots.IsComplete(UiSlots.SlotDir(_componentsDir, pc.From)))
                        missing.Add("ui slot " + UiSlots.SlotDir(_componentsDir, pc.From));
                    break;
                case "host":
                case "ai":
                    // host and ai need their backup directory. Only its existence is checked.
                    if (!Directory.Exists(Path.Combine(_rollbackDir, name)))
                        missing.Add(name + " backup " + Path.Combine(_rollbackDir, name));
                    break;
                // RecordProbation never adds the launcher, so any other name here cannot be rolled
                // back.
                default:
                    missing.Add("unknown component '" + name + "' on probation");
                    break;
            }
        }
        // All missing sources are listed together in one message.
        if (missing.Count > 0)
            throw new InvalidOperationException(
                "Cannot roll back the update set — rollback source missing: " + string.Join("; ", missing));

        // The untested set is recorded before anything else changes: same versions, so a
        // future check won't offer the same broken publish again.
        var bad = new VersionSet
        {
            Ui = probation.Components.TryGetValue("ui", out var u) ? u.To : state.Ui.Version,
            Host = probation.Components.TryGetValue("host", out var h) ? h.To : state.Host.Version,
            Ai = probation.Components.TryGetValue("ai", out var a) ? a.To : state.Ai.Version,
            Reason = reason,
            At = DateTime.UtcNow.ToString("o"),
        };
        // The bad set's ui, host and ai come from the probation targets, or from the current
        // versions for components not on probation.
        _logger.LogWarning("Rolling back update set {Set} ({Reason})", bad, reason);

        // host/ai swap back through their rollback/ dirs (the move also consumes the backup).
        foreach (var component in new[] { "host", "ai" })
        {
            // Only components on probation are swapped back.
            if (!probation.Components.TryGetValue(component, out var pc))
                continue;
            var componentDir = Path.Combine(_componentsDir, component);
            var rollbackPath = Path.Combine(_rollbackDir, component);
            // The move needs a free destination, so the live directory goes first.
            if (Directory.Exists(componentDir))
                DeleteDirectoryWithRetry(componentDir);
            // The move consumes the backup. The next promotion of this component creates a new
            // one.
            MoveDirectoryWithRetry(rollbackPath, componentDir);
            UpdateComponentVersion(state, component, pc.From);
            var stateComponent = ComponentOf(state, component);
            // The runtime reverts to the one saved at promotion. PreviousRuntime is cleared so it
            // cannot be restored twice.
            stateComponent.Runtime = stateComponent.PreviousRuntime;
            stateComponent.PreviousRuntime = null;
            _logger.LogInformation("Rolled back {Component} {To} → {From}", component, pc.To, pc.From);
        }

        // ui: flip the pointer back to the previous version (its slot was never deleted).
        // The host move above already came first, so the UI can never boot against a host
        // that no longer matches its compiled contract.
        if (probation.Components.TryGetValue("ui", out var uiProbation))
        {
            // This slot was checked to be complete before anything changed.
            UpdateComponentVersion(state, "ui", uiProbation.From);
            // With PreviousVersion empty, UiSlots.Sweep keeps only the restored slot, so the bad
            // version's slot is reaped. ResolveLaunchExe also has no behind-mode slot until the
            // next update.
            state.Ui.PreviousVersion = ""; // the regression target is now the live version
            UninstallEntry.SetDisplayVersion(uiProbation.From, _logger);
            _logger.LogInformation("Rolled back ui {To} → {From} (pointer flipped)", uiProbation.To, uiProbation.From);
        }

        // What wins next time is captured BEFORE the bad set joins the ledger.
        var target = state.CurrentSet();

        // The target was captured just above, so it never includes the bad set.
        state.BadSets.Add(bad);
        state.LastRollback = new RollbackRecord { From = bad, To = target, Reason = reason, At = bad.At };
        state.Probation = null;

        // ONE write commits the restored versions, the bad-set record and the cleared probation.
        ComponentState.Write(_componentsJsonPath, state);

        // Only after the write are the failed slots and runtime stores unreferenced; sweep
        // them now.
        if (probation.Components.TryGetValue("ui", out _))
            UiSlots.Sweep(_componentsDir, state, _logger);
        // Stores used only by the bad set are unreferenced once Runtime has reverted, and go here.
        // Locked ones are left for a later sweep.
        RuntimeStores.SweepUnreferenced(_componentsDir, state, _logger);

        _logger.LogWarning("Update set rolled back: {From} → {To}; the rolled-back set is recorded as bad", bad, target);
        return state.LastRollback;
    }

    /// <summary>Native runtime package next to a downloaded pending zip.</summary>
    /// <exception cref="InvalidOperationException">sidecar exists but is unreadable</exception>
    private static (string name, string id)? ReadPendingRuntime(string zipFile, string component)
    {
        // A missing or blank sidecar means the component has no separate runtime.
        var sidecar = zipFile + ".runtime";
        if (!File.Exists(sidecar))
            return null;
        var text = File.ReadAllText(sidecar);
        // A whitespace-only sidecar counts as absent, not as unreadable.
        if (string.IsNullOrWhiteSpace(text))
            return null;
        (string name, string id) parsed = RuntimeStores.Parse(text)
            ?? throw new InvalidOperationException(
                $"the pending {component}'s runtime sidecar is not readable: '{text.Trim()}'");
        // The layer must suit the component. A ui sidecar naming a layer ui cannot carry stops the
        // apply before extraction.
        if (!RuntimeLayer.CanCarry(component, parsed.name))
            throw new InvalidOperationException(
                component + " cannot run on the runtime layer '" + parsed.name + "'");
        return parsed;
    }

    /// <summary>The live-state entry for a downloadable component (never pending-updates).</summary>
    private static ComponentVersion ComponentOf(ComponentState state, string component) =>
        component switch
        {
            "ui" => state.Ui,
            "host" => state.Host,
            "ai" => state.Ai,
            "launcher" => state.Launcher,
            _ => throw new ArgumentException("Unknown component: " + component, nameof(component)),
        };

    /// <summary>
    /// An unknown component reads as "", which RecordProbation treats as having no baseline.
    /// </summary>
    private static string ReadVersion(ComponentState state, string component) =>
        component switch
        {
            "ui" => state.Ui.Version,
            "host" => state.Host.Version,
            "ai" => state.Ai.Version,
            "launcher" => state.Launcher.Version,
            _ => "",
        };
}
