using Filer.Launcher.Models;
using Microsoft.Extensions.Logging;

namespace Filer.Launcher.Services;

/// <summary>
/// Layout of the UI under the components directory: versioned slots "ui-&lt;version&gt;", Electron
/// runtime stores "ui-runtime-&lt;id&gt;", and the legacy "ui" and "ui-next" directories.
/// </summary>
public static class UiSlots
{
    /// <summary>
    /// "ui-runtime-" and "ui-next" also begin with this prefix. Every "ui-*" enumeration below must
    /// skip them before treating a match as a slot.
    /// </summary>
    public const string SlotPrefix = "ui-";

    public const string RuntimePrefix = "ui-runtime-";

    /// <summary>
    /// This holds the id of the Electron runtime store a slot is composed from. A slot with this
    /// marker is layered.
    /// </summary>
    const string RuntimeMarkerFile = ".runtime";

    /// <summary>A runtime store is the same complete <c>resources/app.asar</c> Electron payload as a slot;
    /// the sentinel stays load-bearing so a half-copied store can't pass as complete/shared/reap-exempt.</summary>
    public const string RuntimeSentinel = "Filer.exe";

    /// <summary>
    /// The path points inside the app.asar archive. It is only passed to the executable as an
    /// argument and is never checked on disk.
    /// </summary>
    public static readonly string PluginSidecarRelativePath = Path.Combine(
        "resources", "app.asar", "out", "main", "plugin-sidecar.js");

    public static string SlotDir(string componentsDir, string version) =>
        Path.Combine(componentsDir, SlotPrefix + version);

    public static string RuntimeStoreDir(string componentsDir, string runtimeId) =>
        RuntimeStores.StoreDir(componentsDir, "electron", runtimeId);

    /// <summary>
    /// Only the sentinel is checked. The store carries no descriptor.
    /// </summary>
    public static bool RuntimeStoreIsValid(string storeDir) =>
        File.Exists(Path.Combine(storeDir, RuntimeSentinel));

    public static string? ReadRuntimeMarker(string slotDir)
    {
        var marker = Path.Combine(slotDir, RuntimeMarkerFile);
        if (!File.Exists(marker)) return null;
        // Trimming keeps a trailing newline out of the id, and a blank marker reads as absent.
        var id = File.ReadAllText(marker).Trim();
        return id.Length == 0 ? null : id;
    }

    /// <summary>
    /// The id is written exactly as given. ReadRuntimeMarker trims it again on the way back.
    /// </summary>
    public static void WriteRuntimeMarker(string slotDir, string runtimeId) =>
        File.WriteAllText(Path.Combine(slotDir, RuntimeMarkerFile), runtimeId);

    /// <summary>A slot is usable only if something can bootstrap from it: the manifest's
    /// declared sentinel + launch command + every required file all exist. A bare
    /// sentinel-only check let a manifest-less (mid-upgrade / tampered) slot pass health
    /// and then die instantly when LaunchUi had no command for it. A
    /// marker-bearing slot is a runtime store; it must never stand as a UI itself.</summary>
    public static bool IsComplete(string slotDir)
    {
        // An unusable declaration makes the slot incomplete. It never falls back to the Electron
        // default.
        if (UiSlotDescriptor.Read(slotDir, out var invalidReason) is not { } descriptor)
            return false;

        // A non-Electron slot carrying a runtime marker is never complete. An Electron slot with a
        // marker is judged by its files like any other.
        if (descriptor.Kind != "electron" && ReadRuntimeMarker(slotDir) is not null)
            return false;

        // Every listed file must exist. With no declaration, that means Filer.exe and
        // resources/app.asar.
        return descriptor.Required.All(rel => File.Exists(Path.Combine(slotDir, rel)));
    }

    /// <summary>Read-only presence probe: does ANY UI exist at this install, in either the versioned
    /// (ui-v<current> complete) or legacy (ui|ui-next sentinel) layout? No migration, no sweep —
    /// called before DetectLayout so a restore→upgrade dir whose layout still matched the bundle
    /// no longer skips provisioning (get-state reported ui-v<current> while ui\Filer.exe — the
    /// tray's resolveLauncher fallback — still pointed at the old build).</summary>
    public static bool AnyUiPresent(string componentsDir)
    {
        // Legacy directories count on their executable alone, and ui-next is checked before ui.
        if (!Directory.Exists(componentsDir)) return false;
        if (File.Exists(Path.Combine(componentsDir, "ui-next", RuntimeSentinel))) return true;
        if (File.Exists(Path.Combine(componentsDir, "ui", RuntimeSentinel))) return true;
        foreach (var dir in Directory.GetDirectories(componentsDir, "ui-*"))
        {
            var name = Path.GetFileName(dir);
            // This skips ui-next and any name that begins with it. Both were handled by the checks
            // above.
            if (name.StartsWith("ui-next", StringComparison.OrdinalIgnoreCase)) continue;
            if (name.StartsWith(RuntimePrefix, StringComparison.OrdinalIgnoreCase)) continue;
            var runtimeId = ReadRuntimeMarker(dir);
            // Unmarked slot: a declared one must be complete, and an undeclared one counts on
            // Filer.exe alone.
            if (runtimeId is null)
            {
                if (UiSlotDescriptor.IsDeclared(dir))
                {
                    if (IsComplete(dir)) return true;
                }
                else if (File.Exists(Path.Combine(dir, RuntimeSentinel)))
                {
                    // Legacy unmarked classic app.
                    return true;
                }
                continue;
            }
            // A marked slot counts when it is complete. Failing that, it counts when it holds
            // app.asar and its pinned store is valid.
            if (IsComplete(dir)) return true;
            // behind-mode slot serves from the complete shared runtime — treat it as
            // present, else a restored install still re-provisions a working UI every launch
            if (File.Exists(Path.Combine(dir, "resources", "app.asar"))
                && RuntimeStoreIsValid(RuntimeStoreDir(componentsDir, runtimeId)))
                return true;
        }
        return false;
    }

    /// <summary>Resolve the complete UI dir to launch, by INTEGRITY not just presence. Precedence:
    /// 1. versioned slot for the CURRENT version (ui-v<Ui.Version>/),
    /// 2. versioned slot for the last homolog (Ui.PreviousVersion) — the bounded behind-mode fallback,
    /// 3. legacy ui-next, then ui.</summary>
    public static string? ResolveLaunchExe(string componentsDir, ComponentState state)
    {
        // The first usable candidate wins, in the order EnumerateCandidates yields them. Null
        // means no UI can be launched.
        foreach (var candidate in EnumerateCandidates(componentsDir, state))
        {
            if (IsUsableCandidate(candidate))
                return Path.Combine(candidate, RuntimeSentinel);
        }
        return null;
    }

    public static string? ResolvePluginRuntimeCommand(string componentsDir, ComponentState state)
    {
        var exe = ResolveLaunchExe(componentsDir, state);
        if (exe is null) return null;
        var uiDir = Path.GetDirectoryName(exe)!;
        // Without resources/app.asar in the chosen slot there is no sidecar to run, and the result
        // is null.
        if (!File.Exists(Path.Combine(uiDir, "resources", "app.asar")))
            return null;
        // Both paths are quoted so a directory containing spaces stays one argument each.
        return $"\"{exe}\" \"{Path.Combine(uiDir, PluginSidecarRelativePath)}\"";
    }

    static bool IsUsableCandidate(string candidateDir)
    {
        // The executable is required first, whatever the slot declares.
        if (!File.Exists(Path.Combine(candidateDir, RuntimeSentinel))) return false;
        if (UiSlotDescriptor.IsDeclared(candidateDir)) return IsComplete(candidateDir);
        // An undeclared, unmarked slot passes on the executable alone. An undeclared marked slot
        // must also hold app.asar (the Electron default).
        return ReadRuntimeMarker(candidateDir) is null || IsComplete(candidateDir);
    }

    static IEnumerable<string> EnumerateCandidates(string componentsDir, ComponentState state)
    {
        // An empty version or "0.0.0" is not a slot and is never yielded.
        if (!string.IsNullOrEmpty(state.Ui.Version) && state.Ui.Version != "0.0.0")
            yield return SlotDir(componentsDir, state.Ui.Version);

        // Behind: the bounded behind-mode fallback is scoped to the previous version ONLY.
        // Never pick an arbitrary complete slot (stray pre-seeds from failed runs must never be launched).
        if (!string.IsNullOrEmpty(state.Ui.PreviousVersion)
            && state.Ui.PreviousVersion != "0.0.0")
        {
            // Only the previous version is tried here, never any other slot that happens to exist.
            yield return SlotDir(componentsDir, state.Ui.PreviousVersion);
        }

        // Legacy layout (pre-versioned components).
        yield return Path.Combine(componentsDir, "ui-next");
        // The legacy layout comes last, ui-next before ui. IsUsableCandidate still requires the
        // executable in each.
        yield return Path.Combine(componentsDir, "ui");
    }

    // ── Upgrade migration + sweep ──

    /// <summary>One-shot: legacy ui-next|ui dir whose current version matches the bundle → ui-v<ver> slot.
    /// Locked legacy dir (injected process still running) → defer; StartUi's legacy fallback covers it.</summary>
    public static bool MigrateLegacyLayout(string componentsDir, ComponentState state, ILogger logger)
    {
        var ver = state.Ui.Version;
        if (string.IsNullOrEmpty(ver) || ver == "0.0.0") return false;
        var slot = SlotDir(componentsDir, ver);
        // An existing slot for the current version means there is nothing to migrate. Legacy
        // directories are then left where they are.
        if (Directory.Exists(slot)) return false;

        // ui-next is preferred over ui, and either must hold Filer.exe to be moved.
        var source = File.Exists(Path.Combine(componentsDir, "ui-next", RuntimeSentinel))
            ? Path.Combine(componentsDir, "ui-next")
            : File.Exists(Path.Combine(componentsDir, "ui", RuntimeSentinel))
                ? Path.Combine(componentsDir, "ui")
                : null;
        if (source is null) return false;

        try
        {
            // Both paths are under componentsDir, so this is a rename and no copy is made.
            Directory.Move(source, slot);
            logger.LogInformation("Migrated legacy {Src} → {Target} (versioned slots)",
                Path.GetFileName(source), Path.GetFileName(slot));
            return true;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Legacy UI migration deferred ({Src} still locked) — StartUi fallback will use it", Path.GetFileName(source));
            return false;
        }
    }

    /// <summary>Reap ui-v* slot dirs except current + last homolog; best-effort per dir.
    /// Legacy ui-next and runtime stores are untouched.</summary>
    public static void Sweep(string componentsDir, ComponentState state, ILogger logger)
    {
        if (!Directory.Exists(componentsDir)) return;
        // Names are compared without case, because the GetDirectories results and the state
        // versions may differ in casing.
        var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!string.IsNullOrEmpty(state.Ui.Version)) keep.Add(SlotPrefix + state.Ui.Version);
        if (!string.IsNullOrEmpty(state.Ui.PreviousVersion)) keep.Add(SlotPrefix + state.Ui.PreviousVersion);

        foreach (var dir in Directory.GetDirectories(componentsDir, "ui-*"))
        {
            var name = Path.GetFileName(dir);
            // Runtime stores are never reaped here as a plugin version.
            if (name.StartsWith("ui-next", StringComparison.OrdinalIgnoreCase)) continue;
            if (name.StartsWith(RuntimePrefix, StringComparison.OrdinalIgnoreCase)) continue;
            // Only the current and the previous slot survive. An empty version adds nothing to
            // keep.
            if (keep.Contains(name)) continue;
            // A locked slot stays and is reaped by a later sweep. The other slots are still
            // processed.
            try { Directory.Delete(dir, true); }
            catch (Exception ex) { logger.LogDebug(ex, "Deferred reap of stale UI slot {Dir} (still locked)", dir); }
        }
    }
}
