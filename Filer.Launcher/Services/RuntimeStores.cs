using Filer.Launcher.Models;
using Microsoft.Extensions.Logging;

namespace Filer.Launcher.Services;

/// <summary>
/// The runtime layer's contract with the rest of the launcher: where a runtime store lives, how a
/// store is recognized as complete, how a runtime is written and read as text, and which stores must never be removed.
/// </summary>
public static class RuntimeStores
{
    /// <summary>Every non-Electron runtime store's directory name begins with this.</summary>
    public const string StorePrefix = "runtime-";

    /// <summary>
    /// A runtime store's directory: the Electron store is <c>ui-runtime-&lt;id&gt;</c>, any other runtime's is
    /// <c>runtime-&lt;name&gt;-&lt;id&gt;</c>.
    /// </summary>
    public static string StoreDir(string componentsDir, string name, string id) =>
        name == "electron"
            ? Path.Combine(componentsDir, $"ui-runtime-{id}")
            : Path.Combine(componentsDir, $"{StorePrefix}{name}-{id}");

    /// <summary>The file whose presence marks a store as holding a complete build.</summary>
    public static string Sentinel(string name) => name switch
    {
        "electron" => "Filer.exe",
        "node" => "node.exe",
        _ => throw new ArgumentException($"unknown runtime layer '{name}'", nameof(name)),
    };

    /// <summary>Whether a runtime store directory holds a complete, composable build.</summary>
    public static bool IsValid(string storeDir, string name) => File.Exists(Path.Combine(storeDir, Sentinel(name)));

    /// <summary>The qualified text form of a runtime: <c>&lt;name&gt;:&lt;id&gt;</c>.</summary>
    public static string Format(string name, string id) => $"{name}:{id}";

    /// <summary>
    /// A runtime, in either text form: a bare runtime id (taken as the Electron runtime) or qualified
    /// <c>&lt;name&gt;:&lt;id&gt;</c>. Null when the text is not one.
    /// </summary>
    public static (string name, string id)? Parse(string text)
    {
        // Blank or whitespace-only text is not a runtime. It must not turn into an Electron
        // runtime with an empty id.
        if (string.IsNullOrWhiteSpace(text))
            return null;
        text = text.Trim();

        // Only the first colon splits. Anything after it stays in the id, and
        // RuntimeLayer.IsPlainToken then accepts or rejects it.
        int colon = text.IndexOf(':');
        // "abc" becomes ("electron", "abc") and "node:abc" becomes ("node", "abc").
        var (name, id) = colon < 0
            ? ("electron", text)
            : (text[..colon], text[(colon + 1)..]);
        return RuntimeLayer.KnownNames.Contains(name) && RuntimeLayer.IsPlainToken(id)
            ? (name, id)
            : ((string, string)?)null;
    }

    /// <summary>
    /// The full paths of every runtime store that must be kept: the Electron stores named by the runtime markers of the
    /// current and previous UI slots, the stores named by the host's current and previous runtime, and those named by
    /// the <c>pending-updates/*.zip.runtime</c> files the next promotion will use.
    /// </summary>
    public static HashSet<string> Referenced(string componentsDir, ComponentState state)
    {
        // Keys are full paths compared without case, because Sweep looks up Path.GetFullPath of
        // each directory it finds. A relative path or a different casing still matches.
        var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        void keepRuntime((string name, string id)? layer)
        {
            if (layer is { } value)
                keep.Add(Path.GetFullPath(StoreDir(componentsDir, value.name, value.id)));
        }

        // An empty version or "0.0.0" means there is no slot. PreviousVersion is emptied by a
        // rollback.
        foreach (var version in new[] { state.Ui.Version, state.Ui.PreviousVersion }
                     .Where(v => !string.IsNullOrEmpty(v) && v != "0.0.0"))
        {
            // A slot without a runtime marker is self-contained and pins no store.
            if (UiSlots.ReadRuntimeMarker(UiSlots.SlotDir(componentsDir, version!)) is { } runtime)
                keepRuntime(("electron", runtime));
        }

        keepRuntime(Parse(state.Host.Runtime));
        keepRuntime(Parse(state.Host.PreviousRuntime));

        // pending-updates sits beside the components directory, in its parent. This is the same
        // place UpdateManager stages into.
        var pendingDir = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(componentsDir))!, "pending-updates");
        if (Directory.Exists(pendingDir))
        {
            // A sidecar that does not parse gives null and keeps nothing. A sidecar that cannot be
            // read throws out of this method.
            foreach (var manifestPath in Directory.EnumerateFiles(pendingDir, "*.zip.runtime"))
                keepRuntime(Parse(File.ReadAllText(manifestPath)));
        }

        return keep;
    }

    /// <summary>
    /// Deletes the runtime stores that are no longer wanted. A store that is still locked is kept and left for a later
    /// sweep.
    /// </summary>
    public static void Sweep(string componentsDir, IReadOnlySet<string> keepStoreDirs, ILogger logger)
    {
        if (!Directory.Exists(componentsDir))
            return;

        // Electron stores ("ui-runtime-*") and every other layer's stores ("runtime-*") are both
        // candidates. Versioned UI slots match neither pattern.
        foreach (var storeDir in Directory.GetDirectories(componentsDir, "ui-runtime-*")
                     .Concat(Directory.GetDirectories(componentsDir, $"{StorePrefix}*")))
        {
            if (storeDir.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase))
                continue; // an in-flight install's staging — never swept out from under it

            // This is compared as a full path so it matches the keys Referenced builds.
            if (keepStoreDirs.Contains(Path.GetFullPath(storeDir)))
                continue;

            try
            {
                // Deleting a store removes only its own links. Slots hard-linked to its files keep
                // their data.
                Directory.Delete(storeDir, recursive: true);
                logger.LogInformation("Removed runtime store {Store} (no component uses it)", Path.GetFileName(storeDir));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Still held open — kept, and collected by a later sweep once nothing uses it.
                logger.LogDebug(ex, "Deferred removal of runtime store {Store} (still locked)", storeDir);
            }
        }
    }

    /// <summary>
    /// Sweeps everything not referenced by the state file or the pending staging area.
    /// </summary>
    public static void SweepUnreferenced(string componentsDir, ComponentState state, ILogger logger) =>
        Sweep(componentsDir, Referenced(componentsDir, state), logger);
}
