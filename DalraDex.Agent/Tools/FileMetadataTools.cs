using System.ComponentModel;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using DalraDex.Agent.Options;
using DalraDex.IO;
using Microsoft.Extensions.Options;

namespace DalraDex.Agent.Tools;

/// <summary>File facts without reading content: metadata, hashes and folder sizes.</summary>
public sealed class FileMetadataTools(IOptions<FilerFileMetadataOptions> options)
{
    /// <summary>
    /// Options are read once, when the tools are built.
    /// </summary>
    private readonly FilerFileMetadataOptions _options = options.Value;

    /// <summary>Other words a request uses for the metadata tool.</summary>
    public static IReadOnlyList<string> RetrievalAliases { get; } =
        ["file size", "file info", "properties", "modified date", "created date", "last modified", "attributes"];

    [Description("Get a file's or folder's metadata: size, dates, attributes, extension.")]
    public string GetFileMetadata([Description("File or folder path")] string path)
    {
        // Each tool screens the path through the denylist first. The resolved full path is used
        // from then on, while error messages echo the path as given.
        var refusal = DenylistedPath.Refusal(path, out var full);
        if (refusal is not null)
            return refusal;
        // An existing folder is described as a folder. Anything else, including a missing path,
        // becomes a FileInfo and fails the Exists check.
        FileSystemInfo info = Directory.Exists(full) ? new DirectoryInfo(full) : new FileInfo(full);
        if (!info.Exists)
            return "Error: Path not found: " + path;
        var sb = new StringBuilder();
        sb.AppendLine($"Path: {info.FullName}");
        sb.AppendLine($"Type: {(info is DirectoryInfo ? "Folder" : "File")}");
        if (info is FileInfo file)
        {
            sb.AppendLine(CultureInfo.InvariantCulture, $"Size: {file.Length:N0} bytes");
            sb.AppendLine($"Extension: {file.Extension}");
            sb.AppendLine($"Read-only: {file.IsReadOnly}");
        }
        // Times are local, in a fixed invariant format.
        sb.AppendLine(CultureInfo.InvariantCulture, $"Created: {info.CreationTime:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine(CultureInfo.InvariantCulture, $"Modified: {info.LastWriteTime:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine(CultureInfo.InvariantCulture, $"Accessed: {info.LastAccessTime:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine($"Attributes: {info.Attributes}");
        // LinkTarget is set only for symbolic links and similar reparse points.
        if (info.LinkTarget is { } target)
            sb.AppendLine($"Link target: {target}");
        return sb.ToString().TrimEnd();
    }

    [Description("Compute a file's hash (SHA256, SHA1 or MD5).")]
    public async Task<string> ComputeFileHash(
        [Description("File path")] string path,
        [Description("SHA256, SHA1 or MD5")] string algorithm = "SHA256",
        CancellationToken cancellationToken = default)
    {
        var refusal = DenylistedPath.Refusal(path, out var full);
        if (refusal is not null)
            return refusal;
        var file = new FileInfo(full);
        if (!file.Exists)
            return "Error: File not found: " + path;
        // Size is checked before opening, so a file over the limit is never read.
        if (file.Length > _options.MaxHashFileSizeBytes)
            return $"Error: the file is {file.Length:N0} bytes; hashing is limited to {_options.MaxHashFileSizeBytes:N0}.";
        await using var stream = file.OpenRead();
        // The algorithm name is case-insensitive. An unknown name yields an empty hash, which
        // becomes the error below, e.g. "sha1" prints as "SHA1 <40 lowercase hex digits>  <full
        // path>".
        byte[] hash = algorithm.ToUpperInvariant() switch
        {
            "SHA256" => await SHA256.HashDataAsync(stream, cancellationToken),
            "SHA1" => await SHA1.HashDataAsync(stream, cancellationToken),
            "MD5" => await MD5.HashDataAsync(stream, cancellationToken),
            _ => [],
        };
        return hash.Length == 0
            ? $"Error: unknown algorithm '{algorithm}'; use SHA256, SHA1 or MD5."
            : $"{algorithm.ToUpperInvariant()} {Convert.ToHexStringLower(hash)}  {file.FullName}";
    }

    [Description("Analyze a folder's size: total bytes, file count and the largest subfolders and files.")]
    public string AnalyzeDirectorySize(
        [Description("Folder path")] string path,
        [Description("How many of the largest entries to list")] int top = 10,
        CancellationToken cancellationToken = default)
    {
        var refusal = DenylistedPath.Refusal(path, out var root);
        if (refusal is not null)
            return refusal;
        if (!Directory.Exists(root))
            return "Error: Directory not found: " + path;
        // The walk stops at the entry limit, after 30 seconds or on cancellation. Totals are then
        // partial, and StoppedBecause says why.
        var walk = new BoundedFileWalk(_options.MaxDirectoryScanEntries, TimeSpan.FromSeconds(30), cancellationToken);
        long total = 0;
        var files = 0;
        var bySubfolder = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        var largest = new List<(string Path, long Size)>();
        foreach (var entry in walk.Entries(root, true))
        {
            if (entry.IsDirectory)
                continue;
            files++;
            total += entry.Length;
            // The first segment of the relative path names the top-level subfolder: "src/a/b.cs"
            // adds to "src". A file directly in the root, like "readme.md", counts toward the
            // total but toward no subfolder. Folder names match case-insensitively.
            var first = entry.RelativePath.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)[0];
            if (first != entry.RelativePath)
                bySubfolder[first] = bySubfolder.GetValueOrDefault(first) + entry.Length;
            // Every file seen is kept for ranking, so memory grows with the scan, up to the entry
            // limit.
            largest.Add((entry.FullPath, entry.Length));
        }
        WalkStats.Report(walk);
        // With the limit clamped to 1..50, a request for 0 lists one entry and 500 lists fifty.
        top = Math.Clamp(top, 1, 50);
        var sb = new StringBuilder();
        sb.AppendLine(CultureInfo.InvariantCulture, $"{root}: {total:N0} bytes in {files:N0} file(s)");
        if (walk.StoppedBecause is { } bound)
            sb.AppendLine($"(partial: the scan stopped at {bound})");
        if (bySubfolder.Count > 0)
        {
            sb.AppendLine("Largest subfolders:");
            foreach (var (name, size) in bySubfolder.OrderByDescending(p => p.Value).Take(top))
                sb.AppendLine(CultureInfo.InvariantCulture, $"  {size,15:N0}  {name}");
        }
        sb.AppendLine("Largest files:");
        foreach (var (file, size) in largest.OrderByDescending(p => p.Size).Take(top))
            sb.AppendLine(CultureInfo.InvariantCulture, $"  {size,15:N0}  {file}");
        return sb.ToString().TrimEnd();
    }
}
