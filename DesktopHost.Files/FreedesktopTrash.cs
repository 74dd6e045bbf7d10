namespace DesktopHost.Files;

// Trash as freedesktop.org defines it: a trash directory holding two folders — `files/` for what was deleted and
// `info/` for a small `.trashinfo` file saying where each item came from and when.
internal static class FreedesktopTrash
{
    // Where this user's own trash lives. XDG_DATA_HOME is honoured when it holds an absolute path, as the
    // Base Directory spec has it; otherwise ~/.local/share is used.
    public static string HomeTrash()
    {
        var data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        if (string.IsNullOrWhiteSpace(data) || !Path.IsPathFullyQualified(data))
            data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");

        return Path.Combine(data, "Trash");
    }

    /// <summary>
    /// Expects an absolute path with no trailing separator, checked to exist. The info record is
    /// written before the item moves, and is deleted again if the move fails.
    /// </summary>
    public static void Move(string fullPath, string trash)
    {
        var files = Path.Combine(trash, "files");
        var info = Path.Combine(trash, "info");
        Directory.CreateDirectory(files);
        Directory.CreateDirectory(info);

        var name = Path.GetFileName(fullPath);
        // The time is taken once, so every attempt writes the same record.
        var record = Record(fullPath, DateTime.Now);

        // No upper bound on attempts. Names run "a.txt", then "a.2.txt", "a.3.txt"; only the first
        // attempt keeps the name as is.
        for (var attempt = 1; ; attempt++)
        {
            var leaf = attempt == 1 ? name : $"{Path.GetFileNameWithoutExtension(name)}.{attempt}{Path.GetExtension(name)}";
            var info1 = Path.Combine(info, leaf + ".trashinfo");
            var item = Path.Combine(files, leaf);
            // An item already in files/ takes the name even when no info file names it.
            if (File.Exists(item) || Directory.Exists(item)) continue;

            // The info file is claimed first, atomically: FileMode.CreateNew is how we learn that another
            // process took this name between the check above and here, which is when to try the next one.
            FileStream claim;
            try { claim = new FileStream(info1, FileMode.CreateNew, FileAccess.Write, FileShare.None); }
            catch (IOException) when (File.Exists(info1)) { continue; }
            using (claim) claim.Write(record);

            try
            {
                if (Directory.Exists(fullPath)) Directory.Move(fullPath, item);
                else File.Move(fullPath, item);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // Leaves no .trashinfo for an item that never reached files/.
                File.Delete(info1);
                throw new TrashException(TrashException.Refused, "The item could not be moved to the trash.", exception);
            }

            return;
        }
    }

    // The TrashInfo format: the path percent-escaped with its slashes kept, so a space is written "%20", and the
    // deletion time as local time.
    internal static byte[] Record(string fullPath, DateTime deletedLocal) =>
        System.Text.Encoding.UTF8.GetBytes(
            "[Trash Info]\n" +
            "Path=" + Uri.EscapeDataString(fullPath).Replace("%2F", "/", StringComparison.Ordinal) + "\n" +
            "DeletionDate=" + deletedLocal.ToString("yyyy-MM-ddTHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) + "\n");
}
