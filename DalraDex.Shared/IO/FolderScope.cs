namespace DalraDex.IO;

/// <summary>
/// Where a folder sits on the machine: a filesystem root, the user's profile root, or the kind of
/// scope a walk ran in. Pure path rules; nothing here touches the disk.
/// </summary>
public static class FolderScope
{
    /// <summary>The walk ran inside the folder the call resolved its path against.</summary>
    public const string Plugin = "Plugin";

    /// <summary>The walk ran elsewhere on the machine's roots.</summary>
    public const string Roots = "Roots";

    /// <summary>The walk ran in a WSL distribution's share.</summary>
    public const string Wsl = "Wsl";

    /// <summary>
    /// The scope kind of <paramref name="path"/>: <see cref="Wsl"/> for a WSL share,
    /// <see cref="Plugin"/> inside <paramref name="workingFolder"/>, else <see cref="Roots"/>.
    /// </summary>
    public static string Kind(string path, string? workingFolder)
    {
        // Tested before the working folder, so a WSL share inside the working folder still counts
        // as Wsl.
        var full = Path.GetFullPath(path);
        if (IsWslPath(full))
            return Wsl;

        return !string.IsNullOrWhiteSpace(workingFolder) && IsWithin(full, Path.GetFullPath(workingFolder))
            ? Plugin
            : Roots;
    }

    /// <summary>Whether <paramref name="path"/> is a drive or filesystem root (it has no parent).</summary>
    public static bool IsFilesystemRoot(string path)
        => Directory.GetParent(Trimmed(path)) is null;

    /// <summary>
    /// Whether <paramref name="path"/> is the user profile root itself. <paramref name="userProfileRoot"/>
    /// stands in for the live profile when given.
    /// </summary>
    public static bool IsProfileRoot(string path, string? userProfileRoot)
    {
        // An explicit userProfileRoot replaces the live profile. An empty profile never matches.
        var profile = userProfileRoot ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return !string.IsNullOrEmpty(profile)
            && string.Equals(Trimmed(path), Trimmed(profile), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Trimming makes "C:\Users\me\" equal "C:\Users\me" while leaving a root such as "C:\" intact.
    /// </summary>
    private static string Trimmed(string path) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));

    /// <summary>
    /// Covers both UNC forms of a WSL share, case-insensitively.
    /// </summary>
    private static bool IsWslPath(string full)
        => full.StartsWith(@"\\wsl$\", StringComparison.OrdinalIgnoreCase)
           || full.StartsWith(@"\\wsl.localhost\", StringComparison.OrdinalIgnoreCase);

    private static bool IsWithin(string full, string root)
    {
        // The separator is appended so "C:\work2" is not taken as inside "C:\work".
        var trimmedRoot = Path.TrimEndingDirectorySeparator(root);
        return full.Equals(trimmedRoot, StringComparison.OrdinalIgnoreCase)
               || full.StartsWith(trimmedRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }
}
