using System.ComponentModel;
using DalraDex.IO;
using DalraDex.Mcp.Sessions;
using DalraDex.Mcp.Versions;
using DalraDex.Rag;
using DalraDex.Security;
using ModelContextProtocol.Server;

namespace DalraDex.Mcp.Tools;

/*
 * The MCP tools over the history `FileVersionService` keeps: a file's saved versions listed,
 * compared against each other or against the file as it is now, and put back.
 * Used when the person asks for a change back ("undo that", "put the report back the way it
 * was") or wants to see what was changed ("what did you change in the report?").
 */
[McpServerToolType]
public sealed class FileVersionTools(FileVersionService versions, ISessionScopeProvider sessionScope)
{
    private readonly FileVersionService _versions = versions;
    private readonly ISessionScopeProvider _sessionScope = sessionScope;

    /// <summary>
    /// Every saved version of a file, oldest first.
    /// </summary>
    [McpServerTool(Name = "list_file_versions")]
    [McpMeta("ironhive.retrieval.aliases", "versions, version history, previous version, earlier version, older version")]
    [Description("List the saved versions of a file, oldest first: number, time, size, whether Filer kept it automatically before an AI change or a person saved it, and which run it came from. Use it before comparing or restoring.")]
    public async Task<FileVersionListResult> ListFileVersions(
        [Description("Full path of the file")] string filePath,
        CancellationToken cancellationToken = default)
    {
        // Refusals report the path as given, because it may not have resolved; every result after
        // this reports the resolved path.
        var refusal = Refusal(filePath, out var full);
        if (refusal is not null)
            return new FileVersionListResult { Success = false, FilePath = filePath, Error = refusal };

        try
        {
            var history = await _versions.HistoryAsync(
                FileVersionService.StoreForFile(full, FilerPaths.Home), full, cancellationToken);
            return new FileVersionListResult
            {
                Success = true,
                FilePath = full,
                Versions = history.Select(VersionView.Of).ToArray(),
            };
        }
        catch (FileVersionException ex)
        {
            // Only FileVersionException becomes a failed result; any other exception propagates to
            // the caller.
            return new FileVersionListResult { Success = false, FilePath = full, Error = ex.Message };
        }
    }

    /// <summary>
    /// What changed: the file as it is now against a saved version, or one saved version
    /// against another.
    /// </summary>
    [McpServerTool(Name = "diff_file_version")]
    [McpMeta("ironhive.retrieval.aliases", "what changed, compare, difference, differences")]
    [McpMeta("ironhive.retrieval.companions", "list_file_versions")]
    [Description("Show what changed: the file as it is now against version `version`, or version `version` against version `toVersion`. Returns a unified diff (no diff for binary files).")]
    public async Task<FileVersionDiffResult> DiffFileVersion(
        [Description("Full path of the file")] string filePath,
        [Description("The version number to compare from (see list_file_versions)")] int version,
        [Description("Optional: a second version to compare to, instead of the file as it is now")] int? toVersion = null,
        CancellationToken cancellationToken = default)
    {
        var refusal = Refusal(filePath, out var full);
        if (refusal is not null)
            return new FileVersionDiffResult { Success = false, FilePath = filePath, Error = refusal };

        try
        {
            var diff = await _versions.DiffAsync(
                FileVersionService.StoreForFile(full, FilerPaths.Home), full, version, toVersion, cancellationToken);
            return new FileVersionDiffResult
            {
                Success = true,
                FilePath = full,
                Binary = diff.Binary,
                Diff = diff.Diff,
            };
        }
        catch (FileVersionException ex)
        {
            return new FileVersionDiffResult { Success = false, FilePath = full, Error = ex.Message };
        }
    }

    /// <summary>
    /// Put a saved version of a file back. Omit `version` and this takes the most recent
    /// saved version — the one from just before the latest change. What the file held first
    /// is kept as a new version, so the restore can itself be undone. Refused outside the
    /// session's own folder.
    /// </summary>
    [McpServerTool(Name = "restore_file_version")]
    [McpMeta("ironhive.retrieval.aliases", "undo, revert, roll back, put back, previous version, earlier version, restore")]
    [McpMeta("ironhive.retrieval.companions", "list_file_versions")]
    [Description("Undo a change to a file: put a saved version back. Without a version number it puts back the newest saved version — the file as it was before its latest change. What the file holds now is kept as a new version first, so this can be undone the same way. Only inside the folder you are working in.")]
    public async Task<FileVersionRestoreResult> RestoreFileVersion(
        [Description("Full path of the file")] string filePath,
        [Description("Optional: the version number to put back (see list_file_versions). Leave empty to undo the latest change.")] int? version = null,
        CancellationToken cancellationToken = default)
    {
        var refusal = Refusal(filePath, out var full);
        if (refusal is not null)
            return new FileVersionRestoreResult { Success = false, FilePath = filePath, Error = refusal };

        // A restore writes into the person's folder, so it is held to the folder this
        // session works in.
        var scopeRefusal = OutsideSessionFolder(full);
        if (scopeRefusal is not null)
            return new FileVersionRestoreResult { Success = false, FilePath = full, Error = scopeRefusal };

        try
        {
            // One store serves both the history lookup and the restore, so the version picked is
            // one from the store being restored.
            var store = FileVersionService.StoreForFile(full, FilerPaths.Home);

            // Without a version, the newest saved version is put back — the file as it was
            // just before its latest change.
            var target = version;
            if (target is null)
            {
                var history = await _versions.HistoryAsync(store, full, cancellationToken);
                // With no history there is nothing to pick, so this refuses here instead of
                // calling RestoreAsync without a number.
                if (history.Count == 0)
                {
                    return new FileVersionRestoreResult
                    {
                        Success = false,
                        FilePath = full,
                        Error = "This file has no saved versions yet, so there is nothing to put back.",
                    };
                }
                // This takes the highest number rather than the last entry, so it does not depend
                // on the order the history comes back in.
                target = history.Max(v => v.Number);
            }

            var reply = await _versions.RestoreAsync(store, full, target.Value, cancellationToken);
            // SavedBefore may be null. KeptAsVersion is then null, and the message leaves out the
            // sentence about undoing.
            return new FileVersionRestoreResult
            {
                Success = true,
                FilePath = full,
                Restored = reply.Restored,
                KeptAsVersion = reply.SavedBefore?.Number,
                Message = RestoredMessage(Path.GetFileName(full), reply.Restored, reply.SavedBefore?.Number),
            };
        }
        catch (FileVersionException ex)
        {
            return new FileVersionRestoreResult { Success = false, FilePath = full, Error = ex.Message };
        }
    }

    /*
     * What the model relays once a version has been put back: which version the file holds
     * now, and, when the previous content was kept, which version holds it and that calling
     * the restore again would undo this one.
     */
    internal static string RestoredMessage(string fileName, int restored, int? keptAsVersion)
    {
        // For ("report.txt", 3, 7) this gives "Done: report.txt now holds version 3 again. What it
        // held a moment ago is kept as version 7." followed by the warning. With keptAsVersion
        // null, only the first sentence is returned.
        var sentence = $"Done: {fileName} now holds version {restored} again.";
        if (keptAsVersion is int kept)
        {
            // A second call would undo this restore, so the model is told to make it only when
            // asked.
            sentence += $" What it held a moment ago is kept as version {kept}. " +
                        "Calling restore_file_version again would put that back — only do " +
                        "that if the person asks to undo this restore.";
        }

        return sentence;
    }

    /// <summary>The refusal for a path that cannot be asked about, or null when it can.</summary>
    private static string? Refusal(string filePath, out string full)
    {
        full = filePath;
        // Relative paths are refused before GetFullPath, which would otherwise resolve them
        // against the process's current directory.
        if (string.IsNullOrWhiteSpace(filePath) || !Path.IsPathRooted(filePath))
            return "Give the file's full path.";

        try
        {
            // The resolved path is what every check below and the result use.
            full = Path.GetFullPath(filePath);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return $"'{filePath}' is not a usable path: {ex.Message}";
        }

        // The denylist sees the resolved path, so ".." segments cannot carry a path past it.
        var denied = PathDenylist.GetDenialReason(full);
        if (denied is not null)
            return PathDenylist.RefusalMessage(full, denied);

        // This check runs for all three tools, so even listing or diffing a path it rejects is
        // refused.
        if (!DotFilerPolicy.IsAgentWritableAbsolute(full, FilerPaths.Home))
            return "'.filer/' is managed by Filer — its instructions, settings and rules cannot be written by a tool. Generated apps and other artifacts go under '.filer/artifacts/<name>/'; everything else belongs in the folder itself.";

        return null;
    }

    /*
     * Only files inside the folder this session works in: its own folder, or else the folder
     * shown in the explorer. Null when the file is inside it, otherwise the refusal.
     */
    private string? OutsideSessionFolder(string full)
    {
        // The session's own folder wins; the explorer folder is used only when there is none.
        var scope = _sessionScope.FolderPath ?? _sessionScope.ExplorerPath;
        if (string.IsNullOrWhiteSpace(scope))
            return "A version can only be restored inside the folder you are working in, and this session has none.";

        // The root ends in exactly one separator, so a folder "C:\Work" admits "C:\Work\a.txt" but
        // not "C:\Workshop\a.txt". Any trailing separators are trimmed first, so a scope of
        // "C:\Work\" does not become "C:\Work\\". The comparison ignores case.
        var root = Path.GetFullPath(scope).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            return $"'{full}' is outside the folder you are working in ({scope}); a version can only be restored there.";

        return null;
    }
}

/// <summary>One saved version, shaped for the model rather than as the service keeps it.</summary>
public sealed class VersionView
{
    public int Number { get; init; }
    public DateTimeOffset Time { get; init; }
    public long Size { get; init; }
    public string Kind { get; init; } = "";
    public string? Actor { get; init; }
    public string? Label { get; init; }

    /// <summary>
    /// The run the version came from, taken from the "run" entry of its meta data.
    /// </summary>
    public string? Run { get; init; }

    /// <summary>
    /// Run is null when Meta is null or has no "run" entry.
    /// </summary>
    internal static VersionView Of(FileVersion v) => new()
    {
        Number = v.Number,
        Time = v.Time,
        Size = v.Size,
        Kind = v.Kind,
        Actor = v.Actor,
        Label = v.Label,
        Run = v.Meta is not null && v.Meta.TryGetValue("run", out var run) ? run : null,
    };
}

public sealed class FileVersionListResult
{
    public bool Success { get; init; }
    public string FilePath { get; init; } = "";
    /// <summary>
    /// On failure, Versions is empty, never null.
    /// </summary>
    public IReadOnlyList<VersionView> Versions { get; init; } = [];
    public string? Error { get; init; }
}

public sealed class FileVersionDiffResult
{
    public bool Success { get; init; }
    public string FilePath { get; init; } = "";

    /// <summary>True when the file is not text — there is no diff to give.</summary>
    public bool Binary { get; init; }
    public string? Diff { get; init; }
    public string? Error { get; init; }
}

public sealed class FileVersionRestoreResult
{
    public bool Success { get; init; }
    public string FilePath { get; init; } = "";
    /// <summary>
    /// Null unless the restore succeeded.
    /// </summary>
    public int? Restored { get; init; }

    /// <summary>
    /// A plain sentence saying what came back, for the model to relay.
    /// </summary>
    public string? Message { get; init; }

    /// <summary>The number of the version the file held before the restore, kept as its own new one.</summary>
    public int? KeptAsVersion { get; init; }
    public string? Error { get; init; }
}
