using DalraDex.IO;
using DalraDex.Security;

namespace DalraDex.Mcp.WorkingAgent;

/// <summary>
/// A refused admission: what the machine tier reports back to its host over the protocol,
/// and what an automation run persists the same way through its receipt —
/// <c>admission_refused</c>. Named once because two tiers consume it: an admission refusal
/// is a kind of receipt whatever tier produced it, and a run persists that machine-shaped
/// result as the same receipt the desktop host attaches to an MCP run.
/// </summary>
public sealed record AdmissionRefusal(string Code, string Message);

/// <summary>
/// Admission for an agent's folder — the one check shared by <c>open agent_session</c>
/// (which gates a runtime on it) and automation execution (which would otherwise be a
/// second way to get an agent scoped to a folder).
/// </summary>
public static class AgentFolderAdmission
{
    /// <inheritdoc cref="Check(string, string?)"/>
    public static AdmissionRefusal? Check(string folderPath)
        => Check(folderPath, userProfileRoot: null);

    /// <summary>
    /// Why an agent cannot be admitted with <paramref name="folderPath"/> as its folder — or
    /// null when it can. Absolute, outside system directories, not a drive root, not a user
    /// profile root, and an existing directory rather than a file.
    ///
    /// <para><paramref name="userProfileRoot"/> is an injection seam for tests; <c>null</c>
    /// resolves the live desktop's profile root, which is what callers want.</para>
    /// </summary>
    internal static AdmissionRefusal? Check(string folderPath, string? userProfileRoot)
    {
        // Order fixes which code is reported: the syntactic checks come first, then the boundary
        // checks, and existence checks come last. An existing system directory is therefore
        // refused as a system directory, not passed on to the existence checks.
        if (string.IsNullOrWhiteSpace(folderPath))
            return new("folder_required", "folderPath is required");
        // Also rejects drive-relative forms such as "C:foo" and rooted-but-driveless "\foo" on
        // Windows, which would depend on the current directory.
        if (!Path.IsPathFullyQualified(folderPath))
            return new("folder_not_absolute", "folderPath must be an absolute path");
        if (PathDenylist.IsSystemPath(folderPath))
            return new("folder_in_system_directory", "folderPath is inside a system directory");
        if (FolderScope.IsFilesystemRoot(folderPath))
            return new("folder_is_drive_root", "folderPath must not be a drive root — an agent's folder is its security boundary");
        if (FolderScope.IsProfileRoot(folderPath, userProfileRoot))
            return new("folder_is_profile_root", "folderPath must not be the user profile root — an agent's folder is its security boundary");
        // Checked before Directory.Exists so a file path reports folder_is_a_file rather than
        // folder_not_found.
        if (File.Exists(folderPath))
            return new("folder_is_a_file", "folderPath must be a directory, not a file");
        if (!Directory.Exists(folderPath))
            return new("folder_not_found", "folderPath must be an existing directory");

        return null;
    }
}
