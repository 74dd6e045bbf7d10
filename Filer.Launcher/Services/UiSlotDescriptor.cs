using System.IO;
using System.Text.Json;

namespace Filer.Launcher.Services;

/// <summary>
/// The declaration a <i>managed</i> UI slot carries: its kind and the files that prove it complete —
/// relative to the slot root. A slot without the file is an <i>unmanaged</i> Electron slot, judged by
/// <see cref="Electron"/>'s set; any other kind carries its own.
/// </summary>
public sealed record UiSlotDescriptor(string Kind, IReadOnlyList<string> Required)
{
    /// <summary>
    /// The declaration's name inside a slot. If it is present, the slot is managed and judged by
    /// its own "required" list.
    /// </summary>
    public const string FileName = "filer-ui.json";

    public const string ElectronKind = "electron";
    public const string TauriKind = "tauri";

    /// <summary>
    /// The descriptor of a slot without a declaration: the stock Electron layout, judged by <c>Filer.exe</c> and
    /// <c>resources/app.asar</c>.
    /// </summary>
    public static UiSlotDescriptor Electron { get; } = new(ElectronKind, [ExeName, Path.Combine("resources", "app.asar")]);

    /// <summary>The UI executable every declaration must list as required.</summary>
    public const string ExeName = "Filer.exe";

    /// <summary>
    /// Kinds are matched by ordinal comparison, so "Electron" or "TAURI" is an unknown kind and is
    /// rejected.
    /// </summary>
    private static readonly string[] KnownKinds = [ElectronKind, TauriKind];

    /// <summary>
    /// Whether the slot carries a declaration file.
    /// </summary>
    public static bool IsDeclared(string slotDir) =>
        File.Exists(Path.Combine(slotDir, FileName));

    /// <summary>
    /// Reads a slot's declaration. <see cref="Electron"/> when the slot has none (unmanaged). When the file exists but is
    /// unusable, returns null and sets <paramref name="problem"/> — a slot whose <c>filer-ui.json</c> exists but cannot be
    /// trusted must never fall back to being an Electron slot.
    /// </summary>
    public static UiSlotDescriptor? Read(string slotDir, out string? problem)
    {
        // On success and on the Electron fallback, problem stays null. It is set only together
        // with a null result.
        problem = null;
        var path = Path.Combine(slotDir, FileName);

        string text;
        try
        {
            text = File.ReadAllText(path);
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            // The file is absent here. IsDeclared is what tells an unmanaged slot apart from a
            // declared Electron one.
            return Electron; // unmanaged (or the slot disappeared under us): legacy judgment
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The file exists but could not be read, for example because it is locked. That must
            // not pass as an unmanaged Electron slot.
            problem = $"{FileName} could not be read: {ex.Message}";
            return null;
        }

        try
        {
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;

            // A root that is valid JSON but not an object, such as an array or a string, is
            // rejected here.
            if (root.ValueKind != JsonValueKind.Object)
                return Invalid("not a JSON object", out problem);

            if (!root.TryGetProperty("kind", out var kindEl) || kindEl.ValueKind != JsonValueKind.String)
                return Invalid("no \"kind\"", out problem);
            // This cannot be null, because ValueKind was checked to be String.
            string kind = kindEl.GetString()!;
            if (!KnownKinds.Contains(kind, StringComparer.Ordinal))
                return Invalid($"unknown kind \"{kind}\" (a newer launcher is needed)", out problem);

            if (!root.TryGetProperty("required", out var req) || req.ValueKind != JsonValueKind.Array)
                return Invalid("no \"required\" list", out problem);

            var required = new List<string>();
            foreach (var entry in req.EnumerateArray())
            {
                // Non-string entries and blank strings are both rejected. One bad entry rejects
                // the whole declaration.
                if (entry.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(entry.GetString()))
                    return Invalid("a required entry is not a path", out problem);
                // Both separators are normalised, so "resources/app.asar" and "resources\app.asar"
                // become the same entry.
                var rel = entry.GetString()!.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);
                if (!StaysInsideTheSlot(rel))
                    return Invalid($"required path \"{entry.GetString()}\" leaves the slot", out problem);
                required.Add(rel);
            }

            // A slot must prove its own executable present.
            if (!required.Contains(ExeName, StringComparer.OrdinalIgnoreCase))
                return Invalid($"\"required\" does not list {ExeName}", out problem);

            // Required keeps the declared order. A duplicate entry is kept and simply checked
            // twice.
            return new UiSlotDescriptor(kind, required);
        }
        catch (JsonException ex)
        {
            problem = $"{FileName} does not parse: {ex.Message}";
            return null;
        }
    }

    private static UiSlotDescriptor? Invalid(string reason, out string? problem)
    {
        problem = $"{FileName}: {reason}";
        return null;
    }

    private static bool StaysInsideTheSlot(string rel)
    {
        // Rooted paths such as "C:\x" or "\x" are rejected, and so are paths with invalid path
        // characters.
        if (Path.IsPathRooted(rel) || rel.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
            return false;
        // An empty segment comes from "a//b" or from a leading or trailing separator. "." and ".."
        // are refused even when the path would end up back inside the slot.
        foreach (var segment in rel.Split(Path.DirectorySeparatorChar))
        {
            if (segment is "" or "." or "..")
                return false;
            // A drive (C:) or an alternate data stream (a:b) inside a segment is not a file inside the slot.
            if (segment.Contains(':'))
                return false;
        }
        // Every segment is a plain name, so the path resolves under the slot root.
        return true;
    }
}
