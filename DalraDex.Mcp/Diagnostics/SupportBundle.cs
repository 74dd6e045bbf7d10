using System.IO.Compression;
using System.Text.Json;
using Microsoft.Extensions.Configuration;

namespace DalraDex.Mcp.Diagnostics;

/// <summary>
/// The support bundle: one archive a person can read before choosing to share it.
///
/// The rolling logs under FilerDataDir\logs are always included, within a size budget. settings.json and ui-config.json
/// are never read (they hold provider settings and keys), and memorized content or folder contents never enter — a
/// bundle is about how the app behaved, not what it was given to work with.
/// </summary>
public static class SupportBundle
{
    // The ceiling for log content. Recent logs are the most diagnostic part, so logs are taken newest first until the
    // budget is spent and anything older is listed rather than copied. Crash dumps are listed by name and size only —
    // a dump is a copy of process memory and can contain whatever the user was holding, and no filter can see inside one.
    public const long DefaultLogBudgetBytes = 20L * 1024 * 1024;

    // What is read and what is merely listed. settings.json and ui-config.json are deliberately absent from both.
    private static readonly string[] SessionMarkers = ["runtime-session.json", "runtime-session.json.corrupt"];

    /// <summary>
    /// Writes the bundle to destination. Nothing absent here is read: settings.json, ui-config.json, azure-config.json,
    /// installed-skill content, project memory and folder contents are all excluded by design.
    /// </summary>
    public static Result Write(
        string destination,
        string filerHome,
        IReadOnlyDictionary<string, string> environment,
        string? crashDumpDir = null,
        long logBudgetBytes = DefaultLogBudgetBytes,
        DateTimeOffset? now = null)
    {
        // One timestamp is shared by the manifest and every entry; it is passed in so output can
        // be reproduced.
        var at = now ?? DateTimeOffset.UtcNow;
        var contents = new List<Entry>();
        var omittedForSize = new List<Entry>();

        // Built as a partial file because the caller's destination is a real file its support flow can name and share,
        // and an archive that stops being written to must never be left sitting there pretending to be one.
        var scratch = destination + ".partial";
        try
        {
            // FileMode.Create truncates any partial file left behind by an earlier attempt.
            using (var stream = new FileStream(scratch, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
            {
                var files = new List<(string Path, byte[] Content)>();

                long used = 0;
                foreach (var log in ListLogs(Path.Combine(filerHome, "logs")))
                {
                    // The check uses the listed length, but a log that doesn't fit doesn't end the
                    // loop. An older, smaller log can still be copied after a newer one is listed
                    // as omitted, so the budget is filled greedily rather than cut off at the
                    // first miss.
                    if (used + log.Length > logBudgetBytes)
                    {
                        omittedForSize.Add(new Entry("logs/" + log.Name, log.Length));
                        continue;
                    }

                    var content = TryRead(log.FullName);
                    if (content is null) continue;
                    // Counts the bytes actually read, which can differ from the listed length if
                    // the log grew after listing.
                    used += content.Length;
                    files.Add(("logs/" + log.Name, content));
                }

                foreach (var name in SessionMarkers)
                {
                    var content = TryRead(Path.Combine(filerHome, name));
                    if (content is not null) files.Add(("session/" + name, content));
                }

                // Taken before the manifest is built, so Contents lists only copied logs and
                // session markers, each with its copied size.
                contents.AddRange(files.Select(f => new Entry(f.Path, f.Content.Length)));

                var manifest = new Manifest(
                    GeneratedAt: at.ToString("O"),
                    Contents: contents,
                    OmittedForSize: omittedForSize,
                    Excluded:
                    [
                        new("crash dump contents",
                            "A dump is a copy of process memory and can hold document text, file paths and credentials that no filter can see inside. Dumps are listed by name and size only."),
                        new("settings.json and ui-config.json",
                            "These hold provider settings and keys. Nothing from them is copied; the environment section below reports only whether a key is configured."),
                        new("memorized content and folder contents",
                            "The bundle is about how the app behaved, not what it was given to work with."),
                    ],
                    CrashDumps: ListCrashDumps(crashDumpDir),
                    Environment: environment);

                // The manifest is written first so it is the first entry a reader opens. It
                // already names every file added after it, because it is built from the same list.
                Add(zip, "manifest.json", JsonSerializer.SerializeToUtf8Bytes(manifest, ManifestJson), at);
                foreach (var (path, content) in files) Add(zip, path, content, at);
            }

            // The destination is only ever a complete archive or absent.
            File.Move(scratch, destination, overwrite: true);
        }
        catch
        {
            // Only the cleanup's own IO and permission failures are swallowed; the original
            // exception is then rethrown unchanged.
            try { File.Delete(scratch); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            throw;
        }

        // The + 1 is manifest.json, which is written but never appears in its own Contents. For
        // example, 3 logs plus 1 session marker gives a FileCount of 5.
        return new Result(destination, contents.Count + 1, new FileInfo(destination).Length);
    }

    /// <summary>
    /// What the app was pointed at, read from configuration: provider, endpoint host, model and whether an API key is
    /// present — never the key itself.
    /// </summary>
    public static IEnumerable<KeyValuePair<string, string>> ProviderFacts(IConfiguration configuration)
    {
        foreach (var provider in new[] { "Chat", "Embedding", "Reranker" })
        {
            var section = configuration.GetSection($"FilerRag:{provider}");
            // Gives keys such as chat.provider and reranker.model.
            var key = provider.ToLowerInvariant();
            yield return new($"{key}.provider", section["Provider"] ?? "");
            yield return new($"{key}.endpointHost", HostOf(section["Endpoint"]));
            yield return new($"{key}.model", section["Model"] ?? "");
            // bool.ToString gives "True" or "False", so it is lowercased to match the JSON-style
            // values.
            yield return new($"{key}.apiKeyPresent", (!string.IsNullOrEmpty(section["ApiKey"])).ToString().ToLowerInvariant());
        }
    }

    private static string HostOf(string? endpoint)
    {
        // A blank endpoint is reported the same way as a missing one.
        if (string.IsNullOrWhiteSpace(endpoint)) return "";
        // An unparsable endpoint is reported as such rather than echoed whole: a malformed URL is free to carry a key in it.
        return !Uri.TryCreate(endpoint, UriKind.Absolute, out var uri) ? "(unparseable)" : uri.Authority;
    }

    /// <summary>
    /// The naming policy renames record properties such as GeneratedAt to generatedAt. Dictionary
    /// keys are not renamed, so environment keys such as chat.apiKeyPresent are kept exactly as
    /// given.
    /// </summary>
    private static readonly JsonSerializerOptions ManifestJson = new() { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    private static void Add(ZipArchive zip, string path, byte[] content, DateTimeOffset at)
    {
        var entry = zip.CreateEntry(path, CompressionLevel.Optimal);
        // Every entry carries the generation time, not the source file's own time; log ordering is
        // found from the manifest and the file names.
        entry.LastWriteTime = at;
        using var stream = entry.Open();
        stream.Write(content);
    }

    private static List<FileInfo> ListLogs(string dir)
    {
        var directory = new DirectoryInfo(dir);
        // A missing logs folder yields no logs rather than an error.
        if (!directory.Exists) return [];
        return [.. directory.EnumerateFiles("*.log").OrderByDescending(f => f.LastWriteTimeUtc)];
    }

    // Reads fresh rather than caching: the bundle is for after a crash, which can arrive at any time.
    private static List<CrashDump> ListCrashDumps(string? dir)
    {
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return [];
        // Searches subfolders, but only the file name is kept, so dumps in different folders can
        // share a name in the list.
        return [.. new DirectoryInfo(dir).EnumerateFiles("*.dmp", SearchOption.AllDirectories)
            .Select(f => new CrashDump(f.Name, f.Length, f.LastWriteTimeUtc.ToString("O")))];
    }

    // Opens with full sharing: this process may still be writing these logs, and a file that cannot be read is skipped
    // rather than aborting the whole bundle.
    private static byte[]? TryRead(string path)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var memory = new MemoryStream();
            stream.CopyTo(memory);
            return memory.ToArray();
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public sealed record Entry(string Path, long Bytes);

    public sealed record Excluded(string What, string Why);

    // A dump is a copy of process memory: it can hold document text, file paths and credentials that no filter can see
    // inside, so its contents are omitted wholesale, and only its name, size and modification time are kept.
    public sealed record CrashDump(string Name, long Bytes, string Modified);

    /// <param name="GeneratedAt">ISO 8601 timestamp.</param>
    /// <param name="Contents">Files actually copied, including their copied size.</param>
    /// <param name="OmittedForSize">Logs skipped because the budget was reached — named, not silently dropped.</param>
    /// <param name="Excluded">What building a bundle deliberately leaves out, and why.</param>
    /// <param name="CrashDumps">Listed by name and size only — contents are never read.</param>
    public sealed record Manifest(
        string GeneratedAt,
        IReadOnlyList<Entry> Contents,
        IReadOnlyList<Entry> OmittedForSize,
        IReadOnlyList<Excluded> Excluded,
        IReadOnlyList<CrashDump> CrashDumps,
        IReadOnlyDictionary<string, string> Environment);

    public sealed record Result(string FilePath, int FileCount, long Bytes);
}
