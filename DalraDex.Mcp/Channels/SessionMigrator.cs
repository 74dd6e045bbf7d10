/*
 * Moves pre-channel session data into the default channel: top-level .jsonl transcripts and every
 * subdirectory of the legacy sessions folder are moved by name into the default channel's sessions
 * folder. Items whose name already exists at the target are left in place and counted as skipped.
 * Files are handled before directories, and the legacy folder is deleted only when nothing is left
 * in it. All work runs synchronously before the returned task completes.
 */
using Microsoft.Extensions.Logging;

namespace DalraDex.Mcp.Channels;

/// <summary>
/// Moves legacy session transcripts and directories from the pre-channel flat path
/// into the default channel subtree. Idempotent.
/// </summary>
/// <remarks>
/// The legacy path is <c>&lt;app data root&gt;/sessions/</c> and the target is
/// <c>&lt;app data root&gt;/channels/default/sessions/</c>.
///
/// Collision policy: if the target already exists, the legacy item is skipped.
/// After the migration the legacy directory is removed if it is empty.
/// </remarks>
public static partial class SessionMigrator
{
    /// <summary>
    /// Runs the migration.
    /// </summary>
    public static async Task MigrateToDefaultChannelAsync(ChannelOptions opts, ILogger logger)
    {
        // A missing legacy folder means there is nothing to move, or an earlier run already
        // emptied and deleted it, so repeated calls do nothing.
        if (!Directory.Exists(opts.LegacySessionsPath))
        {
            return;
        }

        // Only .jsonl files at the top level are picked up; any other top-level file stays behind
        // and keeps the legacy folder from being deleted at the end.
        var legacyFiles = Directory.GetFiles(opts.LegacySessionsPath, "*.jsonl");
        var legacyDirs = Directory.GetDirectories(opts.LegacySessionsPath);
        // Example: 3 transcripts and 2 directories give 5. Unless an exception other than
        // IOException ends the run, each item is counted once in either migrated or skipped, so
        // their sum is also 5.
        var totalItems = legacyFiles.Length + legacyDirs.Length;
        LogMigrationTriggered(logger, totalItems, opts.LegacySessionsPath);

        // Built from DefaultChannelId, so moved sessions sit under the same channel id that
        // ChannelResolver.Resolve returns for paths without a marker.
        var targetPath = Path.Combine(opts.ChannelsBasePath, ChannelResolver.DefaultChannelId, "sessions");
        Directory.CreateDirectory(targetPath);

        var migrated = 0;
        var skipped = 0;

        foreach (var legacyFile in legacyFiles)
        {
            var fileName = Path.GetFileName(legacyFile);
            var destFile = Path.Combine(targetPath, fileName);

            // An existing destination is never overwritten; the legacy copy keeps its place and is
            // counted as skipped.
            if (!File.Exists(destFile))
            {
                try
                {
                    File.Move(legacyFile, destFile);
                    LogMigratedTranscript(logger, fileName);
                    migrated++;
                }
                catch (IOException ex)
                {
                    LogMigrationFileSkipped(logger, fileName, ex.Message);
                    skipped++;
                }
            }
            else
            {
                skipped++;
            }
        }

        foreach (var legacyDir in legacyDirs)
        {
            var dirName = Path.GetFileName(legacyDir);
            var destDir = Path.Combine(targetPath, dirName);

            // Directories follow the same rule as files: a name already taken at the target is
            // skipped, never merged.
            if (!Directory.Exists(destDir))
            {
                try
                {
                    Directory.Move(legacyDir, destDir);
                    LogMigratedDirectory(logger, dirName);
                    migrated++;
                }
                catch (IOException ex)
                {
                    LogMigrationDirSkipped(logger, dirName, ex.Message);
                    skipped++;
                }
            }
            else
            {
                skipped++;
            }
        }

        LogMigrationComplete(logger, migrated, skipped);

        // Remove the legacy directory if it is now empty.
        try
        {
            // Checked after all moves, so any skipped item keeps the folder. The non-recursive
            // Delete only removes an empty folder.
            if (!Directory.EnumerateFileSystemEntries(opts.LegacySessionsPath).Any())
            {
                Directory.Delete(opts.LegacySessionsPath);
                LogRemovedLegacyDir(logger);
            }
        }
        catch (IOException)
        {
            // Not empty, or busy: harmless, the migration is done.
        }

        // Fulfils the async signature; nothing above is awaited.
        await Task.CompletedTask;
    }

    [LoggerMessage(Level = LogLevel.Information, Message = "Session migration triggered: {TotalItems} item(s) found in {LegacyPath}")]
    private static partial void LogMigrationTriggered(ILogger logger, int totalItems, string legacyPath);

    [LoggerMessage(Level = LogLevel.Information, Message = "Session migration complete: {Migrated} migrated, {Skipped} skipped")]
    private static partial void LogMigrationComplete(ILogger logger, int migrated, int skipped);

    [LoggerMessage(Level = LogLevel.Information, Message = "Migrated session transcript {FileName}")]
    private static partial void LogMigratedTranscript(ILogger logger, string fileName);

    [LoggerMessage(Level = LogLevel.Information, Message = "Migrated session directory {DirName}")]
    private static partial void LogMigratedDirectory(ILogger logger, string dirName);

    [LoggerMessage(Level = LogLevel.Information, Message = "Removed empty legacy sessions directory")]
    private static partial void LogRemovedLegacyDir(ILogger logger);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Skipped migrating file {FileName}: {Reason}")]
    private static partial void LogMigrationFileSkipped(ILogger logger, string fileName, string reason);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Skipped migrating directory {DirName}: {Reason}")]
    private static partial void LogMigrationDirSkipped(ILogger logger, string dirName, string reason);
}
