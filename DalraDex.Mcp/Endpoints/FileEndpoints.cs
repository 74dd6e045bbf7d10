/*
 * Maps HTTP routes under /api/files, all wrapped by CallerScope.RequireLocalUser. A browser client
 * uses them to list folders, stat paths, enumerate drives, read disk space and learn which paths
 * are system or secret files. Each handler checks its JSON body, queries the file system directly
 * and answers with JSON. Missing or vanished folders come back as empty lists or null values
 * rather than errors. Returned paths use forward slashes, and listing and stat share the
 * name-based hidden rule and the skip list.
 */
using System.Collections.Frozen;
using DalraDex.Mcp.Hosting;
using DalraDex.Security;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using FileSystemEntry = System.IO.Enumeration.FileSystemEntry;

namespace DalraDex.Mcp.Endpoints;

/// <summary>
/// Routes that serve Explorer's native folder-browser grid.
/// </summary>
public static class FileEndpoints
{
    /// <summary>
    /// Sent as the code field of the 403 reply from Listing, so clients can branch on it.
    /// </summary>
    public const string FolderAccessDenied = "folder_access_denied";

    /// <summary>
    /// A body with 10,001 paths gets a 400 before any path is examined.
    /// </summary>
    internal const int MaxProvenancePaths = 10_000;

    public static void MapFileEndpoints(this WebApplication app)
    {
        // Every route below shares this prefix and the filter that RequireLocalUser applies to the
        // group.
        RouteGroupBuilder files = CallerScope.RequireLocalUser(app.MapGroup("/api/files"));

        files.MapPost("/provenance", HandleProvenance);
        files.MapPost("/access", HandleAccess);
        files.MapPost("/list", HandleList);
        files.MapPost("/subfolders", HandleSubfolders);
        files.MapPost("/stat", HandleStat);
        files.MapGet("/drives", HandleDrives);
        files.MapGet("/home", () => Results.Ok(new { path = Slashed(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)) }));
        files.MapPost("/disk-space", HandleDiskSpace);
        // These classes add their own routes to the same group, so they inherit the prefix and the
        // caller rule.
        ExplorerFileOperations.Map(files);
        ExplorerFolderWatch.Map(files);
        ExplorerAppVersions.Map(files);
        ExplorerFileText.Map(files);
    }

    /// <summary>
    /// Marks each path that is a system path or a secret file; any other path is left
    /// unmarked.
    /// </summary>
    private static IResult HandleProvenance(ProvenanceRequest? request)
    {
        var paths = request?.Paths;
        if (paths is null)
        {
            return Results.BadRequest(new { error = "Body must be { \"paths\": [ ... ] }." });
        }

        // The cap is checked on the raw count, so blank and repeated entries still count toward
        // it.
        if (paths.Count > MaxProvenancePaths)
        {
            return Results.BadRequest(new { error = $"At most {MaxProvenancePaths} paths per request." });
        }

        var results = new Dictionary<string, ProvenanceFacts>(StringComparer.Ordinal);
        foreach (string path in paths)
        {
            // Keys compare ordinally, so "C:/a" and "c:/a" are both checked and both may appear as
            // separate keys.
            if (string.IsNullOrWhiteSpace(path) || results.ContainsKey(path))
            {
                continue;
            }

            // The system check wins, so a path that is both reports "system". Paths with no reason
            // get no entry at all, which is how the reply leaves them unmarked.
            string? reason = PathDenylist.IsSystemPath(path)
                ? "system"
                : PathDenylist.IsSecretFile(path) ? "secret" : null;
            if (reason is not null)
            {
                results[path] = new ProvenanceFacts { Excluded = reason };
            }
        }

        return Results.Ok(new { items = results });
    }

    /// <summary>
    /// What a write to <c>path</c> would be allowed to create. The <c>null</c> fields carry
    /// the read failing, never a verdict.
    /// </summary>
    private static IResult HandleAccess(FolderAccessRequest? request)
    {
        // A missing body, a null path or a whitespace path all land here.
        if (string.IsNullOrWhiteSpace(request?.Path))
        {
            return Results.BadRequest(new { error = "Body must be { \"path\": \"...\" }." });
        }

        FolderAccess.Facts facts = FolderAccess.Probe(request.Path);
        return Results.Ok(new { canCreateFiles = facts.CanCreateFiles, canCreateFolders = facts.CanCreateFolders });
    }

    /// <summary>
    /// Hidden by the name's first character alone, as with ".git" or "$Recycle.Bin", whatever its
    /// attributes say.
    /// </summary>
    internal static bool IsHiddenByName(string name) => name.StartsWith('.') || name.StartsWith('$');

    /// <summary>
    /// Windows-internal entries that the listing hides. The exact names, not a pattern.
    /// </summary>
    internal static readonly FrozenSet<string> WellKnownSkipNames = FrozenSet.ToFrozenSet(
    [
        "$Recycle.Bin", "System Volume Information", "Config.Msi", "WindowsApps",
        "MSOCache", "$WinREAgent", "Recovery", "pagefile.sys", "swapfile.sys",
        "hiberfil.sys", "DumpStack.log.tmp",
    ], StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// No attributes are skipped, so hidden and system entries are listed and flagged rather than
    /// dropped. IgnoreInaccessible is false, so an access failure reaches the catch in Listing.
    /// Only one level is read.
    /// </summary>
    private static readonly System.IO.EnumerationOptions ListingOptions = new()
    {
        AttributesToSkip = System.IO.FileAttributes.None,
        IgnoreInaccessible = false,
        RecurseSubdirectories = false,
    };

    private static IResult HandleList(FolderPathRequest? request) => Listing(request, directoriesOnly: false);

    private static IResult HandleSubfolders(FolderPathRequest? request) => Listing(request, directoriesOnly: true);

    /// <summary>
    /// Shared by /list and /subfolders; /subfolders keeps only directories and skips reading sizes
    /// and times.
    /// </summary>
    private static IResult Listing(FolderPathRequest? request, bool directoriesOnly)
    {
        if (string.IsNullOrWhiteSpace(request?.Path))
        {
            return Results.BadRequest(new
            {
                error = "Body must be { \"path\": \"...\" }.",
                code = "request_invalid",
            });
        }

        string path = request.Path;
        // For "C:/$Recycle.Bin/", LastSegment gives "$Recycle.Bin", which is on the skip list, so
        // an empty list returns without enumerating; a missing folder gets the same reply.
        if (WellKnownSkipNames.Contains(LastSegment(path)) || !Directory.Exists(path))
        {
            return Results.Ok(new { items = Array.Empty<ExplorerEntry>() });
        }

        try
        {
            // ToList runs the enumeration inside the try, so errors raised while iterating are
            // caught here. The predicate also drops skip-list names among the children.
            var entries = new System.IO.Enumeration.FileSystemEnumerable<ExplorerEntry>(
                path,
                (ref FileSystemEntry e) => Entry(ref e, withDetails: !directoriesOnly),
                ListingOptions)
            {
                ShouldIncludePredicate = (ref FileSystemEntry e) =>
                    (!directoriesOnly || e.IsDirectory) && !WellKnownSkipNames.Contains(e.FileName.ToString()),
            }.ToList();
            return Results.Ok(new { items = entries });
        }
        catch (UnauthorizedAccessException)
        {
            // The code lets the frontend key on the failure TYPE instead of sniffing
            // localized prose.
            return Results.Json(new { error = "Windows refused access to this folder.", code = FolderAccessDenied }, statusCode: 403);
        }
        catch (Exception ex) when (ex is DirectoryNotFoundException or FileNotFoundException)
        {
            // A folder removed between the Exists check and enumeration is answered as empty.
            return Results.Ok(new { items = Array.Empty<ExplorerEntry>() });
        }
    }

    /// <summary>
    /// With withDetails false, Size, ModifiedMs and CreatedMs stay 0. Directories always get Size
    /// 0.
    /// </summary>
    private static ExplorerEntry Entry(ref FileSystemEntry e, bool withDetails)
    {
        string name = e.FileName.ToString();
        var attributes = e.Attributes;
        return new()
        {
            Name = name,
            Path = Slashed(e.ToFullPath()),
            IsDirectory = e.IsDirectory,
            Size = withDetails && !e.IsDirectory ? e.Length : 0,
            ModifiedMs = withDetails ? e.LastWriteTimeUtc.ToUnixTimeMilliseconds() : 0,
            CreatedMs = withDetails ? e.CreationTimeUtc.ToUnixTimeMilliseconds() : 0,
            IsHidden = IsHiddenByName(name) || attributes.HasFlag(System.IO.FileAttributes.Hidden),
            IsSystem = attributes.HasFlag(System.IO.FileAttributes.System),
        };
    }

    /// <summary>
    /// Metadata for arbitrary ABSOLUTE paths.
    /// </summary>
    private static IResult HandleStat(FolderPathRequest? request)
    {
        if (string.IsNullOrWhiteSpace(request?.Path))
        {
            return Results.BadRequest(new
            {
                error = "Body must be { \"path\": \"...\" }.",
                code = "request_invalid",
            });
        }

        // If no directory exists, the path is treated as a file, so a missing path ends as a
        // FileInfo whose Exists is false.
        System.IO.FileSystemInfo info = Directory.Exists(request.Path)
            ? new System.IO.DirectoryInfo(request.Path)
            : new System.IO.FileInfo(request.Path);
        if (!info.Exists)
        {
            // A missing path yields 200 with a null body, not 404.
            return Results.Ok((ExplorerStat?)null);
        }

        // A directory with no parent is a root, so its full name is used as its name.
        string name = info is System.IO.DirectoryInfo directory && directory.Parent is null
            ? directory.FullName
            : info.Name;
        return Results.Ok(new ExplorerStat
        {
            Name = name,
            Path = Slashed(info.FullName),
            IsDirectory = info is System.IO.DirectoryInfo,
            IsFile = info is System.IO.FileInfo,
            Size = info is System.IO.FileInfo file ? file.Length : 0,
            ModifiedMs = new DateTimeOffset(info.LastWriteTimeUtc).ToUnixTimeMilliseconds(),
            CreatedMs = new DateTimeOffset(info.CreationTimeUtc).ToUnixTimeMilliseconds(),
            IsHidden = IsHiddenByName(name) || info.Attributes.HasFlag(System.IO.FileAttributes.Hidden),
        });
    }

    private static IResult HandleDrives()
    {
        // Off Windows there is one root, "/".
        if (!OperatingSystem.IsWindows())
        {
            return Results.Ok(new
            {
                items = new[]
                {
                    new ExplorerEntry { Name = "/", Path = "/", IsDirectory = true },
                },
            });
        }

        // Drives that are not ready are left out. "C:\" becomes Name "C:" and Path "C:/".
        var roots = DriveInfo.GetDrives()
            .Where(d => d.IsReady)
            .Select(d => new ExplorerEntry
            {
                Name = d.Name.TrimEnd('\\', '/'),
                Path = Slashed(d.Name),
                IsDirectory = true,
            })
            .ToArray();
        return Results.Ok(new { items = roots });
    }

    /// <summary>
    /// A volume that is not ready, or a path that names none, replies with a <c>null</c> volume.
    /// </summary>
    private static IResult HandleDiskSpace(FolderPathRequest? request)
    {
        if (string.IsNullOrWhiteSpace(request?.Path))
        {
            return Results.BadRequest(new
            {
                error = "Body must be { \"path\": \"...\" }.",
                code = "request_invalid",
            });
        }

        try
        {
            // A path that names no volume throws ArgumentException; the catch below answers it
            // like a drive that is not ready.
            var drive = new DriveInfo(request.Path);
            return Results.Ok(new
            {
                volume = drive.IsReady ? new { free = drive.TotalFreeSpace, total = drive.TotalSize } : null,
            });
        }
        catch (Exception ex) when (ex is ArgumentException or IOException)
        {
            return Results.Ok(new { volume = (object?)null });
        }
    }

    /// <summary>
    /// "C:\Users\a" becomes "C:/Users/a".
    /// </summary>
    private static string Slashed(string path) => path.Replace('\\', '/');

    /// <summary>
    /// Trailing separators are trimmed first: "C:/foo/bar/" gives "bar", "C:/" gives "C:", and a
    /// string with no separator is returned whole.
    /// </summary>
    internal static string LastSegment(string path)
    {
        string trimmed = path.TrimEnd('/', '\\');
        int idx = trimmed.LastIndexOfAny(['/', '\\']);
        return idx >= 0 ? trimmed[(idx + 1)..] : trimmed;
    }
}

/// <summary>
/// Body for /list, /subfolders, /stat and /disk-space.
/// </summary>
public sealed class FolderPathRequest
{
    public string? Path { get; init; }
}

/// <summary>
/// One row of a listing. Times are UTC Unix milliseconds, and Size and both times are 0 when not
/// read.
/// </summary>
public sealed class ExplorerEntry
{
    public string Name { get; init; } = string.Empty;

    public string Path { get; init; } = string.Empty;

    public bool IsDirectory { get; init; }

    public long Size { get; init; }

    public long ModifiedMs { get; init; }

    public long CreatedMs { get; init; }

    public bool IsHidden { get; init; }

    public bool IsSystem { get; init; }
}

/// <summary>
/// Reply of /stat. Unlike ExplorerEntry it has IsFile and no IsSystem.
/// </summary>
public sealed class ExplorerStat
{
    public string Name { get; init; } = string.Empty;

    public string Path { get; init; } = string.Empty;

    public bool IsDirectory { get; init; }

    public bool IsFile { get; init; }

    public long Size { get; init; }

    public long ModifiedMs { get; init; }

    public long CreatedMs { get; init; }

    public bool IsHidden { get; init; }
}

/// <summary>
/// Body for /access.
/// </summary>
public sealed class FolderAccessRequest
{
    public string? Path { get; init; }
}
