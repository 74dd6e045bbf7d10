using System.Collections.Frozen;
using System.Text.Json;

namespace DalraDex.Mcp.WorkingAgent.Pipeline;

/// <summary>
/// A single filesystem change a tool is about to make: the path plus the kind of change.
/// </summary>
/// <param name="Path">
/// Path of the file or directory being changed. A <see cref="FsChangeKind.Renamed"/>
/// effect carries the <em>destination</em>, with the source in <see cref="From"/>.
/// </param>
public readonly record struct FsWriteEffect(string Path, FsChangeKind Kind, string? From = null);

/// <summary>
/// Fixed mapping from a write tool's name and JSON input to the filesystem entries that tool
/// would change if it ran. Lookups never perform IO; this is a mapping, not an execution.
/// </summary>
public static class FsWriteToolCatalog
{
    /// <summary>
    /// <c>true</c> when <paramref name="toolName"/> is a cataloged write tool.
    /// </summary>
    public static bool IsWriteTool(string toolName)
        => toolName is not null && s_tools.ContainsKey(toolName);

    /// <summary>
    /// The filesystem entries <paramref name="toolName"/> would change given
    /// <paramref name="input"/>, or an empty sequence when the tool is not cataloged or
    /// the input does not carry the tool's change-target property.
    /// </summary>
    public static IEnumerable<FsWriteEffect> GetEffects(string toolName, JsonElement input)
    {
        // A null name returns empty here instead of reaching the dictionary lookup, which rejects
        // null keys.
        if (toolName is null || !s_tools.TryGetValue(toolName, out var descriptor))
            return [];

        try
        {
            return descriptor.Extractor(input);
        }
        catch (JsonException)
        {
            // Malformed input for a known tool name — the tool's own deserialization is
            // what turns this into a real error; the catalog must not.
            return [];
        }
    }

    /// <summary>
    /// Same as <see cref="GetEffects(string, JsonElement)"/>, but every relative effect path
    /// is resolved against <paramref name="sessionFolder"/>. Rooted paths and URLs pass
    /// through unchanged, and a <c>null</c>, empty or whitespace folder leaves the effects as
    /// they are.
    /// </summary>
    public static IEnumerable<FsWriteEffect> GetEffects(
        string toolName,
        JsonElement input,
        string? sessionFolder)
        => GetEffects(toolName, input)
            .Select(e => InFolder(e, sessionFolder));

    /// <summary>
    /// Resolves <paramref name="effect"/>'s <see cref="FsWriteEffect.Path"/> and
    /// <see cref="FsWriteEffect.From"/> against <paramref name="sessionFolder"/>. Returns the
    /// input unchanged when <paramref name="sessionFolder"/> is <c>null</c>, empty, or whitespace.
    /// </summary>
    internal static FsWriteEffect InFolder(FsWriteEffect effect, string? sessionFolder)
    {
        // Without a folder, relative paths stay relative.
        if (string.IsNullOrWhiteSpace(sessionFolder))
            return effect;

        // A null From stays null, because empty and null paths pass through unresolved.
        return effect with
        {
            Path = InAbsolutePath(effect.Path, sessionFolder),
            From = InAbsolutePath(effect.From, sessionFolder),
        };
    }

    /// <summary>
    /// Resolves <paramref name="path"/> against <paramref name="folder"/> unless it is empty,
    /// already rooted, or a scheme-qualified URL.
    /// </summary>
    internal static string InAbsolutePath(string? path, string folder)
        => string.IsNullOrWhiteSpace(path) || Path.IsPathRooted(path) || path.Contains("://", StringComparison.Ordinal)
            ? path! // rooted / URL inputs pass through to their existing behavior unchanged
            : Path.GetFullPath(Path.Combine(folder, path.Trim()));

    /// <summary>
    /// Passes every effect through and, after each created, changed or renamed entry, adds
    /// one <see cref="FsChangeKind.Created"/> effect for its parent directory — once per
    /// directory, and never for a volume root.
    /// </summary>
    public static IEnumerable<FsWriteEffect> WithParentDirectories(IEnumerable<FsWriteEffect> effects)
    {
        // Case-insensitive and scoped to one enumeration: after C:\a\x.txt and C:\a\y.txt, a
        // single C:\a parent is added, and a fresh enumeration starts empty again.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var effect in effects)
        {
            // Each effect comes before the parent it implies, so callers see the entry first.
            yield return effect;

            // Deletes add no parent. A rename's Path is the destination, so the parent added is
            // the destination's.
            if (effect.Kind is not (FsChangeKind.Created or FsChangeKind.Changed or FsChangeKind.Renamed))
                continue;

            // A bare name such as "x.txt" gives an empty directory and adds no parent.
            var directory = Path.GetDirectoryName(effect.Path);
            // The root check drops C:\ for C:\x.txt, since a volume root is never reported as
            // created.
            if (!string.IsNullOrEmpty(directory)
                && !string.Equals(Path.GetPathRoot(directory), directory, StringComparison.OrdinalIgnoreCase)
                && seen.Add(directory))
                yield return new FsWriteEffect(directory, FsChangeKind.Created);
        }
    }

    /// <summary>
    /// Every tool name this catalog holds.
    /// </summary>
    public static IReadOnlyCollection<string> KnownToolNames => s_tools.Keys;

    /// <summary>
    /// The four screen-capture tools share one extractor because each writes its image to
    /// outputPath.
    /// </summary>
    private static FrozenDictionary<string, ToolDescriptor> BuildCatalog()
    {
        // One registration per tool name — a name repeated here is a silent overwrite
        // (only the later entry survives `ToFrozenDictionary`).
        var entries = new[]
        {
            new ToolDescriptor("WriteFile", ExtractWriteFile),
            new ToolDescriptor("EditFile", ExtractEditFile),
            new ToolDescriptor("DeleteFile", ExtractDeleteFile),
            new ToolDescriptor("MoveFile", ExtractMoveFile),
            new ToolDescriptor("CopyFile", ExtractCopyFile),
            new ToolDescriptor("convert_audio", ExtractConvertAudio),
            new ToolDescriptor("transcribe", ExtractTranscribe),
            new ToolDescriptor("CaptureScreen", ExtractScreenCapture),
            new ToolDescriptor("CaptureScreenRegion", ExtractScreenCapture),
            new ToolDescriptor("CaptureWindow", ExtractScreenCapture),
            new ToolDescriptor("CaptureMonitor", ExtractScreenCapture),
            new ToolDescriptor("GetClipboardImage", ExtractClipboardImage),
            new ToolDescriptor("restore_file_version", ExtractRestoreFileVersion),
            new ToolDescriptor("append_record", ExtractAppendRecord),
            new ToolDescriptor("DeleteDirectory", ExtractDeleteDirectory),
        };

        // Keys compare case-insensitively, so "writefile" finds WriteFile, and two names that
        // differ only in case count as a repeat.
        return entries.ToFrozenDictionary(t => t.Name, t => t, StringComparer.OrdinalIgnoreCase);
    }

    private static IEnumerable<FsWriteEffect> ExtractWriteFile(JsonElement input)
    {
        if (TryGetPath(input, "path", out var path))
            yield return new FsWriteEffect(path, FsChangeKind.Changed);
    }

    private static IEnumerable<FsWriteEffect> ExtractEditFile(JsonElement input)
    {
        if (TryGetPath(input, "path", out var path))
            yield return new FsWriteEffect(path, FsChangeKind.Changed);
    }

    private static IEnumerable<FsWriteEffect> ExtractDeleteFile(JsonElement input)
    {
        if (TryGetPath(input, "path", out var path))
            yield return new FsWriteEffect(path, FsChangeKind.Deleted);
    }

    private static IEnumerable<FsWriteEffect> ExtractMoveFile(JsonElement input)
    {
        // The Deleted source comes before the Renamed destination; From is set only when a source
        // was found.
        var hasSource = TryGetPath(input, "source", out var source);
        if (hasSource)
            // The source side of a move is reported as a plain `Deleted`: the move removes
            // the source path.
            yield return new FsWriteEffect(source, FsChangeKind.Deleted);

        if (TryGetPath(input, "destination", out var destination))
            yield return new FsWriteEffect(destination, FsChangeKind.Renamed, hasSource ? source : null);
    }

    private static IEnumerable<FsWriteEffect> ExtractCopyFile(JsonElement input)
    {
        // Only the destination is a real write — the source is read, never modified.
        if (TryGetPath(input, "destination", out var destination))
            yield return new FsWriteEffect(destination, FsChangeKind.Created);
    }

    /// <summary>
    /// The output is <c>filePath</c> with its extension replaced by <c>format</c>, plus a
    /// <c>.~tmp_</c>-prefixed sibling of that output.
    /// </summary>
    private static IEnumerable<FsWriteEffect> ExtractConvertAudio(JsonElement input)
    {
        // No client-controlled output path — the output is always built as
        // `<dir>/<stem>.<format>` from `filePath` + format, plus its `.~tmp_<file>` sibling.
        if (!TryGetPath(input, "filePath", out var filePath) || !TryGetPath(input, "format", out var format))
            yield break;

        // GetFullPath resolves against the process working directory, so the result is rooted and
        // the session-folder overload leaves it unchanged. Example: clips/a.wav with mp3 becomes
        // <cwd>/clips/a.mp3.
        var outputPath = Path.GetFullPath(Path.ChangeExtension(filePath, "." + format));
        yield return new FsWriteEffect(outputPath, FsChangeKind.Created);

        var directory = Path.GetDirectoryName(outputPath);
        if (!string.IsNullOrEmpty(directory))
            yield return new FsWriteEffect(Path.Combine(directory, ".~tmp_" + Path.GetFileName(outputPath)), FsChangeKind.Created);
    }

    private static IEnumerable<FsWriteEffect> ExtractTranscribe(JsonElement input)
    {
        // No client-controlled output path — the output is always `<stem>.vtt` next to
        // `filePath`, plus the `<stem>.vtt.tmp` intermediate.
        if (!TryGetPath(input, "filePath", out var filePath))
            yield break;

        // Example: C:\a\talk.mp4 gives C:\a\talk.vtt and C:\a\talk.vtt.tmp.
        var outputPath = Path.GetFullPath(Path.ChangeExtension(filePath, ".vtt"));
        yield return new FsWriteEffect(outputPath, FsChangeKind.Created);
        yield return new FsWriteEffect(outputPath + ".tmp", FsChangeKind.Created);
    }

    /// <summary>
    /// The screen-capture tools each write one image at <c>outputPath</c>.
    /// </summary>
    private static IEnumerable<FsWriteEffect> ExtractScreenCapture(JsonElement input)
    {
        if (TryGetPath(input, "outputPath", out var outputPath))
            yield return new FsWriteEffect(outputPath, FsChangeKind.Created);
    }

    /// <summary>
    /// The clipboard image tool only writes to disk when a <c>savePath</c> is given; without
    /// one this contributes nothing.
    /// </summary>
    private static IEnumerable<FsWriteEffect> ExtractClipboardImage(JsonElement input)
    {
        if (TryGetPath(input, "savePath", out var savePath))
            yield return new FsWriteEffect(savePath, FsChangeKind.Created);
    }

    /// <summary>
    /// Restoring a version writes to <c>filePath</c>; whether that file already exists is not
    /// known from the input alone, so this always reports <see cref="FsChangeKind.Changed"/>.
    /// </summary>
    private static IEnumerable<FsWriteEffect> ExtractRestoreFileVersion(JsonElement input)
    {
        if (TryGetPath(input, "filePath", out var filePath))
            yield return new FsWriteEffect(filePath, FsChangeKind.Changed);
    }

    /// <summary>
    /// Appending a record writes to <c>filePath</c>, reported as
    /// <see cref="FsChangeKind.Changed"/> for the same reason as a version restore.
    /// </summary>
    private static IEnumerable<FsWriteEffect> ExtractAppendRecord(JsonElement input)
    {
        if (TryGetPath(input, "filePath", out var filePath))
            yield return new FsWriteEffect(filePath, FsChangeKind.Changed);
    }

    /// <summary>
    /// Deleting a directory is reported as one <see cref="FsChangeKind.Deleted"/> effect for
    /// the directory path itself.
    /// </summary>
    private static IEnumerable<FsWriteEffect> ExtractDeleteDirectory(JsonElement input)
    {
        if (TryGetPath(input, "path", out var path))
            yield return new FsWriteEffect(path, FsChangeKind.Deleted);
    }

    private static bool TryGetPath(JsonElement input, string propertyName, out string value)
    {
        // On failure the out value is the empty string, never null.
        value = string.Empty;
        if (input.ValueKind != JsonValueKind.Object)
            return false;

        foreach (var property in input.EnumerateObject())
        {
            // The first name match decides, even if its value is not a string; a later
            // differently-cased duplicate is never looked at.
            if (!string.Equals(property.Name, propertyName, StringComparison.OrdinalIgnoreCase))
                continue;

            if (property.Value.ValueKind != JsonValueKind.String)
                return false;

            var text = property.Value.GetString();
            // A whitespace-only path counts as absent, so the tool reports no effect.
            if (string.IsNullOrWhiteSpace(text))
                return false;

            value = text;
            return true;
        }

        return false;
    }

    /// <summary>
    /// BuildCatalog uses only static methods, so this field's position among the members does not
    /// affect initialization.
    /// </summary>
    private static readonly FrozenDictionary<string, ToolDescriptor> s_tools = BuildCatalog();

    /// <summary>
    /// One cataloged write tool — <paramref name="Name"/> keys the lookup and
    /// <paramref name="Extractor"/> produces the tool's <see cref="FsWriteEffect"/> set from
    /// its input.
    /// </summary>
    public sealed record ToolDescriptor(string Name, PathExtractor Extractor);

    /// <summary>Extracts every effect a single tool call would produce for a matched
    /// <see cref="ToolDescriptor"/>.</summary>
    public delegate IEnumerable<FsWriteEffect> PathExtractor(JsonElement input);
}
