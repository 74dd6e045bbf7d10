using System.Text;

namespace DesktopHost.Files;

// Whole-file text that a reader never sees half written: a write goes to a temporary file beside the target and
// then replaces it in one rename, and a read shares the file with writers and deleters so it never blocks them.
public static class AtomicFile
{
    /// <summary>
    /// No BOM is written, so a file starts with its content bytes; readers still honour a BOM if
    /// one is present.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(encoderShouldEmitUTF8Identifier: false);

    public static void WriteAllText(string path, string contents)
    {
        var temp = TempBeside(path);
        // After a successful move the temporary file no longer exists, so the final delete only
        // cleans up after a failed write or move.
        try
        {
            // CreateNew fails rather than overwriting if the temporary name already exists.
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(Utf8.GetBytes(contents));
                // The bytes reach the disk before the rename, so a crash cannot leave the target
                // pointing at unwritten data.
                stream.Flush(flushToDisk: true);
            }
            // The stream is closed first, because a file still held open with FileShare.None
            // cannot be moved.
            Replace(temp, path);
        }
        finally { FileRetry.TryDeleteFile(temp); }
    }

    public static async Task WriteAllTextAsync(string path, string contents, CancellationToken ct = default)
    {
        var temp = TempBeside(path);
        try
        {
            await using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, useAsync: true))
            {
                await stream.WriteAsync(Utf8.GetBytes(contents), ct).ConfigureAwait(false);
                // This flush is synchronous; ct only cancels the write before it.
                stream.Flush(flushToDisk: true);
            }
            Replace(temp, path);
        }
        finally { FileRetry.TryDeleteFile(temp); }
    }

    public static string ReadAllTextShared(string path)
    {
        // A BOM in the file overrides the UTF-8 default.
        using var reader = new StreamReader(OpenShared(path, useAsync: false), Utf8, detectEncodingFromByteOrderMarks: true);
        return reader.ReadToEnd();
    }

    public static async Task<string> ReadAllTextSharedAsync(string path, CancellationToken ct = default)
    {
        using var reader = new StreamReader(OpenShared(path, useAsync: true), Utf8, detectEncodingFromByteOrderMarks: true);
        return await reader.ReadToEndAsync(ct).ConfigureAwait(false);
    }

    // Null when nothing is at the path, including a directory on the way that is missing.
    public static string? ReadAllTextSharedIfExists(string path)
    {
        // Only a missing file or directory maps to null; a denied or locked file still throws.
        try { return ReadAllTextShared(path); }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException) { return null; }
    }

    public static async Task<string?> ReadAllTextSharedIfExistsAsync(string path, CancellationToken ct = default)
    {
        try { return await ReadAllTextSharedAsync(path, ct).ConfigureAwait(false); }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException) { return null; }
    }

    // Line by line, sharing the file with a writer still appending to it.
    public static IEnumerable<string> ReadLinesShared(string path)
    {
        // The file opens on the first MoveNext and stays open until enumeration ends or the
        // enumerator is disposed.
        using var reader = new StreamReader(OpenShared(path, useAsync: false), Utf8, detectEncodingFromByteOrderMarks: true);
        while (reader.ReadLine() is { } line) yield return line;
    }

    // No lines when nothing is at the path.
    public static IEnumerable<string> ReadLinesSharedIfExists(string path) =>
        File.Exists(path) ? ReadLinesShared(path) : [];

    public static async IAsyncEnumerable<string> ReadLinesSharedIfExistsAsync(string path, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        // A delete between this check and the open still throws FileNotFoundException.
        if (!File.Exists(path)) yield break;
        using var reader = new StreamReader(OpenShared(path, useAsync: true), Utf8, detectEncodingFromByteOrderMarks: true);
        while (await reader.ReadLineAsync(ct).ConfigureAwait(false) is { } line) yield return line;
    }

    private static FileStream OpenShared(string path, bool useAsync) =>
        new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 4096, useAsync);

    // The temporary file sits in the target's own directory, so the rename never crosses a volume.
    private static string TempBeside(string path)
    {
        var full = Path.GetFullPath(path);
        // For example, "C:\data\notes.json" gives "C:\data\.notes.json.1a2b3c4d.tmp", eight hex
        // digits from a new GUID.
        return Path.Combine(Path.GetDirectoryName(full)!, "." + Path.GetFileName(full) + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp");
    }

    // A reader holding the old file open on Windows can make the rename fail for a moment; it is retried.
    private static void Replace(string temp, string path) => FileRetry.MoveFile(temp, path, overwrite: true);
}
