namespace DalraDex.Search;

/// <summary>
/// Pure helpers for scope-aware indexing.
/// </summary>
public static class IndexRootHelpers
{
    /// <summary>
    /// Extract the drive letter from a path. Handles bare drive roots ("C:") and "C:\..." paths.
    /// </summary>
    public static bool TryGetDriveLetter(string path, out char letter)
    {
        // Must be assigned before the first return, as any out parameter must; '\0' marks "no
        // letter" on failure.
        letter = '\0';
        if (string.IsNullOrWhiteSpace(path) || path.Length < 2 || path[1] != ':')
        {
            return false;
        }

        char candidate = char.ToUpperInvariant(path[0]);
        // Only ASCII letters count. Only the first two characters are checked, so "C:", "C:\x" and
        // "c:x" all yield 'C'.
        if (candidate is < 'A' or > 'Z')
        {
            return false;
        }

        letter = candidate;
        return true;
    }
}
