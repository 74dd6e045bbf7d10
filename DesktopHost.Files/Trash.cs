namespace DesktopHost.Files;

// A throw from Move carries one of these reasons, so a caller can tell the failures apart without guessing
// from the exception type.
public sealed class TrashException : IOException
{
    // The item could only have been deleted permanently, so it was left in place.
    public const string NotRecyclable = "not_recyclable";
    // The move was refused, or the item was still in place afterwards.
    public const string Refused = "refused";

    /// <summary>
    /// Reason is expected to be one of the constants above.
    /// </summary>
    public TrashException(string reason, string message, Exception? inner = null) : base(message, inner) => Reason = reason;

    public string Reason { get; }
}

public static class Trash
{
    // Moves a file or directory to the user's trash without prompting. Throws FileNotFoundException when nothing
    // is at the path and TrashException (an IOException) when the move is refused.
    public static void Move(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // A relative path is refused rather than resolved against the current directory.
        if (!Path.IsPathFullyQualified(path)) throw new ArgumentException("The path must be absolute.", nameof(path));

        // Trimming matters for FreedesktopTrash, which names the trashed item by the last segment:
        // "/home/u/dir/" becomes "/home/u/dir", whose file name is "dir", not empty.
        var fullPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        if (!File.Exists(fullPath) && !Directory.Exists(fullPath)) throw new FileNotFoundException("Nothing is at this path.", fullPath);

        if (OperatingSystem.IsWindows())
        {
            WindowsRecycleBin.Move(fullPath);
            return;
        }

        if (OperatingSystem.IsLinux())
        {
            FreedesktopTrash.Move(fullPath, FreedesktopTrash.HomeTrash());
            return;
        }

        throw new PlatformNotSupportedException("Moving to the trash is not supported on this platform yet.");
    }
}
