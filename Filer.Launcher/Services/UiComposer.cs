using Filer.Launcher.Models;
using Microsoft.Extensions.Logging;

namespace Filer.Launcher.Services;

/// <summary>
/// Assembles an Electron UI slot: the runtime store holds the runtime's files, and the slot is the
/// UI's own files laid over it. Every runtime file is hard-linked from the store, so many versions share one copy and
/// the per-version cost is the UI's own files alone.
///
/// Composition begins with <see cref="UiSlots.WriteRuntimeMarker"/>: a slot without the marker is a self-contained UI,
/// and a slot with the marker is re-composed on demand by <see cref="EnsureComposed"/>.
/// </summary>
public static class UiComposer
{
    /// <summary>
    /// Composes <c>ui-&lt;version&gt;/</c> from its pinned runtime's store, over whatever the slot already holds.
    /// Idempotent and self-healing: a runtime file already hard-linked to the store is left alone, anything else is
    /// relinked. Returns false when the store is missing, the slot is not an Electron slot, a link could not be made, or
    /// the slot is still incomplete afterwards.
    /// </summary>
    public static bool Compose(string componentsDir, string version, string runtimeId, ILogger logger)
    {
        // The version becomes the slot name, so version "1.2.3" composes "ui-1.2.3".
        var slotDir = UiSlots.SlotDir(componentsDir, version);
        var storeDir = UiSlots.RuntimeStoreDir(componentsDir, runtimeId);

        // This check runs before anything is written, so a missing store leaves the slot exactly
        // as it was.
        if (!Directory.Exists(storeDir))
        {
            logger.LogError("Cannot compose UI {Version}: runtime store {Store} is missing", version, storeDir);
            return false;
        }

        // A slot whose descriptor is not Electron's must never be overlaid on Electron's bytes (a Tauri UI's Filer.exe
        // is not Electron).
        var slot = UiSlotDescriptor.Read(slotDir, out var problem);
        // A null slot means the declaration was unusable and problem is set. A non-Electron kind
        // leaves problem null, so the message names the kind instead.
        if (slot is null || slot.Kind != UiSlotDescriptor.ElectronKind)
        {
            logger.LogError("Cannot compose UI {Version} from runtime {Runtime}: {Reason}",
                version, runtimeId, problem ?? $"the slot is a self-contained {slot?.Kind} ui");
            return false;
        }

        // Read returns the Electron descriptor when the slot directory does not exist yet. The
        // directory is created here so the marker can be written.
        Directory.CreateDirectory(slotDir);

        // The marker goes down before the first file is linked, so a slot torn mid-composition is still recognized as
        // layered and re-composed by EnsureComposed.
        UiSlots.WriteRuntimeMarker(slotDir, runtimeId);

        // Every store file is walked, including those in subdirectories. A slot file at the same
        // relative path is replaced by the store's link. Slot files the store lacks are the UI's
        // own and are not touched.
        foreach (var srcFile in Directory.EnumerateFiles(storeDir, "*", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(storeDir, srcFile);
            var destFile = Path.Combine(slotDir, rel);
            if (IsSameFileSafe(destFile, srcFile, logger))
                continue; // already the store's bytes
            if (!HardLink.TryCreate(destFile, srcFile, logger))
            {
                logger.LogError("Composition failed at {Rel} for UI {Version}", rel, version);
                return false;
            }
        }

        // Completeness is judged by the slot's descriptor, after linking. A store missing a
        // required file therefore still fails here.
        bool complete = UiSlots.IsComplete(slotDir);
        if (!complete)
            logger.LogError("Composed slot {Slot} is still incomplete", slotDir);
        return complete;
    }

    /// <summary>
    /// Re-composes a slot from its runtime marker. A slot without the marker is judged complete by its own files. The
    /// version is taken from the slot's directory name, which must start with the <c>ui-</c> prefix.
    /// </summary>
    public static bool EnsureComposed(string componentsDir, string slotDir, ILogger logger)
    {
        // An empty or whitespace-only marker reads as null, so the slot is judged as
        // self-contained.
        var runtimeId = UiSlots.ReadRuntimeMarker(slotDir);
        if (runtimeId is null)
            return UiSlots.IsComplete(slotDir); // no marker: complete by its own files

        var slotName = Path.GetFileName(slotDir);
        if (!slotName.StartsWith("ui-", StringComparison.Ordinal))
        {
            logger.LogError("Cannot recompose {Slot}: directory name does not start with the {Prefix} slot prefix",
                slotDir, "ui-");
            return false;
        }

        // For example, "ui-1.2.3" gives version "1.2.3". Compose then rebuilds the same directory
        // name from it.
        string version = slotName["ui-".Length..];
        return Compose(componentsDir, version, runtimeId, logger);
    }

    /// <summary>
    /// An identity check that cannot be made counts as "not the same file", so the caller relinks.
    /// </summary>
    private static bool IsSameFileSafe(string dest, string src, ILogger logger)
    {
        try
        {
            return HardLink.IsSameFile(dest, src);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An unreadable destination is recomposed anyway: TryCreate's delete-and-relink replaces it (and reports,
            // if even that fails).
            logger.LogWarning(ex, "Could not verify identity of {Dest}; will attempt to relink", dest);
            return false;
        }
    }
}
