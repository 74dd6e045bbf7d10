using DesktopHost.Files;
using Microsoft.Extensions.Logging;

namespace DalraDex.Agent.Config
{
    /// <summary>
    /// Loads and combines FILER.md files according to this hierarchy:
    ///   1. FILER.md files in the target's directory and its ancestors, so every subdirectory
    ///      inherits project instructions committed to its parent.
    ///   2. FILER_HOME/FILER.md  (user-level)
    /// The combined text is ordered broadest scope first: the user-level file, then the ancestors
    /// from the farthest to the nearest.
    /// </summary>
    public sealed partial class FilerMdLoader
    {
        private const string FilerMdFileName = "FILER.md";
        private readonly ILogger<FilerMdLoader> _logger;

        public FilerMdLoader(ILogger<FilerMdLoader> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Loads and returns the combined FILER.md content for the given target path.
        /// Returns null when no relevant files are found.
        /// </summary>
        public string? LoadForPath(string targetPath)
        {
            var files = CollectFilerMdFiles(targetPath);
            if (files.Count == 0) return null;

            // CollectFilerMdFiles returns the nearest file first, with the home one at the end.
            // Broadest scope first so home is context, and the workspace adds to it rather than
            // overrides it.
            files.Reverse();

            // Files are joined with a "---" rule between them, e.g. "A" and "B" become
            // "A\n\n---\n\nB". A file that cannot be read counts as empty and is dropped by the
            // filter, so one bad file never stops the others.
            var content = string.Join("\n\n---\n\n", files
                    .Select(f =>
                    {
                        try { return AtomicFile.ReadAllTextShared(f); }
                        catch (Exception e) { LogReadFailed(_logger, f, e); return string.Empty; }
                    })
                    .Where(static content => !string.IsNullOrWhiteSpace(content)));
            // Files that are all blank or unreadable give null, the same answer as finding no
            // files.
            return string.IsNullOrWhiteSpace(content) ? null : content;
        }

        private List<string> CollectFilerMdFiles(string targetPath)
        {
            var files = new List<string>();

            // Determine the starting directory: if the target is a file use its parent.
            var startDirPath = File.Exists(targetPath)
                ? Path.GetDirectoryName(targetPath)!
                : targetPath;

            // GetDirectoryName gives null for a root path, and a target that does not exist is not
            // a directory; both fall back to the current directory's ancestors.
            if (string.IsNullOrEmpty(startDirPath) || !Directory.Exists(startDirPath))
                startDirPath = Directory.GetCurrentDirectory();

            // Walk upward through ancestors (nearest first in list order → reversed later)
            for (DirectoryInfo? dir = new(startDirPath); dir is not null; dir = dir.Parent)
            {
                // The walk goes all the way to the filesystem root, checking every ancestor.
                var filerMdPath = Path.Combine(dir.FullName, FilerMdFileName);
                if (File.Exists(filerMdPath))
                {
                    LogFoundFilerMd(_logger, filerMdPath);
                    files.Add(filerMdPath);
                }
            }

            // FILER_HOME (always last → broadest user scope after reversal)
            var userMd = FilerHome.In(FilerMdFileName);
            // The home file is skipped when the walk already found it as an ancestor, so it never
            // appears twice. The comparison is an exact string match, so a different spelling of
            // the same path is not caught.
            if (File.Exists(userMd) && !files.Contains(userMd))
            {
                LogFoundFilerMd(_logger, userMd);
                files.Add(userMd);
            }

            return files;
        }

        [LoggerMessage(Level = LogLevel.Debug, Message = "Found FILER.md: {Path}")]
        private static partial void LogFoundFilerMd(ILogger logger, string path);

        [LoggerMessage(Level = LogLevel.Warning, Message = "Failed to read FILER.md: {Path}")]
        private static partial void LogReadFailed(ILogger logger, string path, Exception exception);
    }
}
