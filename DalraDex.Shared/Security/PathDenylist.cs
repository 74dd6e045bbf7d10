namespace DalraDex.Security;

/// <summary>
/// The paths Filer never reads, writes, moves or memorizes: the operating system's own folders,
/// files that hold credentials or keys, and version-control internals. Path rules only; nothing
/// here touches the disk.
/// </summary>
public static class PathDenylist
{
    private const string SystemReason = "a system folder";
    private const string SecretReason = "a file that holds credentials or keys";
    private const string VersionControlReason = "version-control data";

    private static readonly string[] SecretNames =
    [
        ".env", ".npmrc", ".pypirc", ".netrc", "_netrc", ".git-credentials", ".pgpass", ".htpasswd",
        "credentials", "credentials.json", "id_rsa", "id_dsa", "id_ecdsa", "id_ed25519",
        "secrets.dat", "secrets.key", "account.dat",
    ];

    private static readonly string[] SecretExtensions =
        [".pem", ".pfx", ".p12", ".ppk", ".jks", ".keystore", ".kdbx"];

    private static readonly string[] SecretFolders = [".ssh", ".gnupg", ".aws"];

    private static readonly string[] VersionControlFolders = [".git", ".svn", ".hg"];

    private static readonly string[] UnixSystemRoots =
        ["/bin", "/boot", "/dev", "/etc", "/lib", "/lib32", "/lib64", "/proc", "/run", "/sbin", "/snap", "/sys", "/usr"];

    private static readonly string[] MacSystemRoots =
        ["/System", "/Library", "/bin", "/sbin", "/usr", "/etc", "/private/etc", "/dev", "/cores"];

    /// <summary>
    /// Computed once per process. On Windows the drive list is taken at first use, so drives
    /// attached later are not added.
    /// </summary>
    private static readonly Lazy<string[]> SystemRoots = new(() =>
        OperatingSystem.IsWindows() ? WindowsSystemRoots()
        : OperatingSystem.IsMacOS() ? MacSystemRoots
        : UnixSystemRoots);

    /// <summary>Whether <paramref name="path"/> is denied for any reason.</summary>
    public static bool IsDenied(string path) => GetDenialReason(path) is not null;

    /// <summary>Why <paramref name="path"/> is denied, as a short phrase; <c>null</c> when it is not.</summary>
    public static string? GetDenialReason(string path)
    {
        // Order fixes the reason when several apply: system, then secret, then version control.
        if (IsSystemPath(path))
            return SystemReason;
        if (IsSecretFile(path))
            return SecretReason;
        // A .git, .svn or .hg segment anywhere in the path, full or relative, denies it.
        return Segments(path).Any(s => VersionControlFolders.Contains(s, StringComparer.OrdinalIgnoreCase))
            ? VersionControlReason
            : null;
    }

    /// <summary>The refusal a tool reports for <paramref name="path"/>, denied for <paramref name="reason"/>.</summary>
    public static string RefusalMessage(string path, string reason)
        => $"Access denied: '{path}' is {reason}. Filer does not read, write or move it.";

    /// <summary>Whether <paramref name="path"/> is inside one of the operating system's own folders.</summary>
    public static bool IsSystemPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;

        string full;
        try
        {
            // A relative path resolves against the current directory. The trailing separator is
            // trimmed so "/etc/" equals the root "/etc".
            full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // A path that cannot be resolved is not treated as a system path; the secret and
            // version-control checks still apply to it.
            return false;
        }

        return SystemRoots.Value.Any(root =>
            full.Equals(root, StringComparison.OrdinalIgnoreCase)
            || full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Whether <paramref name="path"/> (full, relative or a bare name) names a file that holds
    /// credentials or keys, or lies in a folder kept for them (<c>.ssh</c>, <c>.gnupg</c>, <c>.aws</c>).
    /// </summary>
    public static bool IsSecretFile(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;

        var segments = Segments(path);
        if (segments.Length == 0)
            return false;

        var name = segments[^1];
        // An exact name ".env" is in the list; variants such as ".env.local" are caught by the
        // prefix check.
        return SecretNames.Contains(name, StringComparer.OrdinalIgnoreCase)
               || name.StartsWith(".env.", StringComparison.OrdinalIgnoreCase)
               || SecretExtensions.Contains(Path.GetExtension(name), StringComparer.OrdinalIgnoreCase)
               || segments[..^1].Any(s => SecretFolders.Contains(s, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Splits on both separators on every system, with no disk access, so "a\b" splits on Linux as
    /// well.
    /// </summary>
    private static string[] Segments(string path)
        => path.Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries);

    private static string[] WindowsSystemRoots()
    {
        var roots = new List<string>();
        foreach (var folder in new[]
                 {
                     Environment.SpecialFolder.Windows, Environment.SpecialFolder.ProgramFiles,
                     Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.CommonApplicationData,
                 })
        {
            var path = Environment.GetFolderPath(folder);
            // A folder the system does not have comes back empty and is skipped rather than added
            // as a root.
            if (!string.IsNullOrEmpty(path))
                roots.Add(Path.TrimEndingDirectorySeparator(path));
        }

        foreach (var drive in DriveInfo.GetDrives())
        {
            // drive.Name already ends in a separator ("C:\"), so this gives "C:\$Recycle.Bin".
            roots.Add(Path.Combine(drive.Name, "$Recycle.Bin"));
            roots.Add(Path.Combine(drive.Name, "System Volume Information"));
        }

        // Case-insensitive, because the special folders can repeat one another.
        return [.. roots.Distinct(StringComparer.OrdinalIgnoreCase)];
    }
}
