using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;

namespace DalraDex.Mcp.Endpoints;

/// <summary>
/// What the current user may create inside a folder, read from the folder's permissions rather than
/// by writing to it. A fact that cannot be read is <c>null</c>, never a verdict.
/// </summary>
internal static partial class FolderAccess
{
    /// <summary>
    /// Null in either field means the fact could not be read.
    /// </summary>
    internal sealed record Facts(bool? CanCreateFiles, bool? CanCreateFolders);

    private static readonly Facts Unknown = new(null, null);

    internal static Facts Probe(string path)
    {
        try
        {
            if (!Directory.Exists(path)) return Unknown;
            if (OperatingSystem.IsWindows()) return ProbeWindows(path);
            // Creating an entry takes write and search permission on the folder.
            var writable = access(path, WriteOk | ExecuteOk) == 0;
            // One write-and-search check covers creating files and folders alike, so both facts
            // match.
            return new Facts(writable, writable);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SystemException)
        {
            return Unknown;
        }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static Facts ProbeWindows(string path)
    {
        // Explicit and inherited rules, as SIDs so they compare against the token's user and group
        // SIDs.
        var rules = new DirectoryInfo(path).GetAccessControl()
            .GetAccessRules(true, true, typeof(SecurityIdentifier));
        using var identity = WindowsIdentity.GetCurrent();
        var sids = new HashSet<IdentityReference>(identity.Groups ?? new IdentityReferenceCollection());
        if (identity.User is { } user) sids.Add(user);

        // A matching Deny wins over any Allow, whatever the rule order. No matching rule means
        // false. A rule that grants only part of the right does not match.
        bool Allowed(FileSystemRights right)
        {
            var allowed = false;
            foreach (FileSystemAccessRule rule in rules)
            {
                if (!sids.Contains(rule.IdentityReference) || (rule.FileSystemRights & right) != right) continue;
                if (rule.AccessControlType == AccessControlType.Deny) return false;
                allowed = true;
            }
            return allowed;
        }

        return new Facts(Allowed(FileSystemRights.CreateFiles), Allowed(FileSystemRights.CreateDirectories));
    }

    /// <summary>
    /// The POSIX W_OK and X_OK mode bits for access().
    /// </summary>
    private const int WriteOk = 2;
    private const int ExecuteOk = 1;

    [LibraryImport("libc", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    private static partial int access(string path, int mode);
}
