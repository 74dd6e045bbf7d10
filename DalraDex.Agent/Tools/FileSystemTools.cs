namespace DalraDex.Agent.Tools;

using System.ComponentModel;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Extensions.FileSystemGlobbing;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using IronHive.Agent.Mode;
using DalraDex.Agent.Options;

/// <summary>
/// File system operation tools for IronHive agents.
/// </summary>
public sealed partial class FileSystemTools
{
    private readonly FilerAgentOptions _options;
    private readonly ILogger<FileSystemTools> _logger;
    private readonly IAvailableToolsContext? _availableToolsContext;
    private readonly FolderBoundary? _boundary;
    private readonly DalraDex.Agent.Mcp.IFilerHostConnection? _hostConnection;
    private readonly DalraDex.Agent.Diagnostics.IDefensiveEventReporter? _defensiveEventReporter;

    // Bounds on what one data file gathers.
    internal const int MaxCollectedFiles = 5000;
    internal const long MaxCollectedBytes = 32L * 1024 * 1024; // 32 MB across the files gathered

    // How many similar names a "file not found" result suggests.
    internal const int MaxNotFoundSuggestions = 3;

    /// <summary>
    /// This caps the lines a listing returns; entries past it are counted in a note.
    /// </summary>
    internal const int MaxListedEntries = 2000;

    /// <summary>
    /// Phrasings under which this read/write family should be found by retrieval, so a request
    /// to gather, collect, combine or merge files reaches these tools.
    /// </summary>
    public static readonly IReadOnlyList<string> CollectRetrievalAliases =
    [
        // English
        "gather", "collect", "combine", "bundle", "merge json", "data file", "photos.js", "all the json",
        // Korean
        "모아", "모으", "합쳐", "묶어", "데이터 파일",
    ];

    // Every Unicode range is allowed, so non-ASCII text is written as-is instead of as \uXXXX escapes
    // and the data file stays readable.
    private static readonly JsonSerializerOptions CollectJson = new JsonSerializerOptions
    {
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.Create(System.Text.Unicode.UnicodeRanges.All),
        WriteIndented = false,
    };

    /// <summary>
    /// Global variable name a generated .js data file assigns (`window.NAME = [...];`).
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z_$][A-Za-z0-9_$]*$")]
    private static partial Regex JsIdentifier();

    /// <summary>
    /// This holds the characters written to each path in this session, keyed case-insensitively. An
    /// append adds to the count and an overwrite resets it.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, int> _writtenThisSession =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Extensions a page loads whole: a write that starts the same way as such a file is a second
    /// copy, not a next part.
    /// </summary>
    private static readonly HashSet<string> StatementFormats = new(StringComparer.OrdinalIgnoreCase)
    {
        ".js", ".mjs", ".cjs", ".css",
    };

    /// <summary>
    /// Time bound of a directory listing walk. When it is reached the walk returns what it found,
    /// and the result names the bound.
    /// </summary>
    internal static readonly TimeSpan ListDuration = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Gathers the JSON files of a folder into one data file, in name order, letting the serializer
    /// produce the output. A file that is not valid JSON or cannot be read is skipped and named.
    /// A .js file is written as `window.NAME = [ … ];`, a .json file as a plain array.
    /// </summary>
    [Description("Gather many JSON files into one data file in a single step — for a page or app that shows many records (for example every photo's .metadata.json into the album's photos.js). Reads every file in the folder that matches the pattern, in name order, and writes them as one list: a .js data file gets `window.<variable> = [ … ];` (a page opened from disk loads it with <script src>), a .json data file gets a plain JSON array. A file that is not valid JSON (or cannot be read) is skipped and named in the result. Call it again whenever the files change — it rewrites the whole data file.")]
    public async Task<string> CollectJsonFiles(
        [Description("Which files, e.g. '*.metadata.json' (files directly in the folder; start with '**/' to include subfolders).")] string pattern,
        [Description("The data file to write, e.g. '.filer/artifacts/photos/photos.js' (relative to this folder, or a full path).")] string outputPath,
        [Description("For a .js data file: the global variable name the page reads, e.g. FILER_PHOTOS. Not used for .json.")] string? variable = null,
        [Description("The folder to gather from. Leave empty for this folder.")] string? directory = null,
        CancellationToken cancellationToken = default)
    {
        // Both paths are anchored to the run folder before resolving, so a bare name lands under
        // AgentRoot, or under the process's current directory when no boundary is set.
        directory = InRunFolder(directory);
        outputPath = InRunFolder(outputPath);

        // The folder is resolved for reading only; the output path gets its write checks inside
        // WriteFile.
        if (!TryResolveReadPath(directory, out var root, out var denied)) return denied;
        if (!Directory.Exists(root)) return "Error: Directory not found: " + directory;
        if (string.IsNullOrWhiteSpace(pattern)) return "Error: name which files to gather, e.g. '*.metadata.json'.";

        var extension = Path.GetExtension(outputPath);
        var asScript = extension.Equals(".js", StringComparison.OrdinalIgnoreCase);
        if (!asScript && !extension.Equals(".json", StringComparison.OrdinalIgnoreCase))
            return "Error: the data file must end in .js (a page loads it with <script src>) or .json.";
        // The name is placed straight into script text, so it must match JsIdentifier.
        if (asScript && (string.IsNullOrWhiteSpace(variable) || !JsIdentifier().IsMatch(variable!)))
            return "Error: a .js data file needs the global variable name the page reads (letters, digits and _ only, e.g. FILER_PHOTOS) in 'variable'.";

        var matcher = new Microsoft.Extensions.FileSystemGlobbing.Matcher();
        matcher.AddInclude(pattern);

        // The bounded walk yields the candidate files (recursing only when the pattern names a
        // subfolder), and the matcher runs against exactly those paths.
        var outputFull = Path.GetFullPath(outputPath);
        // These are the same bounds as the search tools: 20,000 entries or 30 seconds.
        var walk = new DalraDex.IO.BoundedFileWalk(20000, TimeSpan.FromSeconds(30), cancellationToken);
        var files = matcher.Match(root, walk.Entries(root, pattern.Contains('/') || pattern.Contains('\\') || pattern.Contains("**", StringComparison.Ordinal),
            DalraDex.Agent.Config.FilerConfigLoader.IsFilerMarkerPath)
            .Where(e => !e.IsDirectory)
            .Select(e => e.FullPath).ToList())
            .Files
            .Select(f => Path.GetFullPath(Path.Combine(root, f.Path)))
            .Where(f => !DalraDex.Security.PathDenylist.IsSecretFile(f) && !string.Equals(f, outputFull, StringComparison.OrdinalIgnoreCase))   // never gather a secret, or the data file being written (two runs would both "match")
            .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
            .ToList();
        WalkStats.Report(walk);
        // A stopped walk is an error here rather than a partial result, so a data file never
        // quietly lacks records.
        if (walk.StoppedBecause is { } bound) return $"Error: the folder is too large to gather from (stopped at {bound}). Name a smaller folder in 'directory'.";
        if (files.Count == 0) return $"No files in '{root}' match '{pattern}' — nothing was written.";
        // The file count is checked before any file is read.
        if (files.Count > MaxCollectedFiles) return $"Error: {files.Count} files match '{pattern}'; one data file gathers at most {MaxCollectedFiles}. Narrow the pattern.";

        var items = new List<string>(files.Count);
        var skipped = new List<string>();
        long bytes = 0;
        foreach (var file in files)
        {
            // Sizes are summed before each read, including files later skipped as invalid JSON,
            // and nothing is written once the total passes 32 MB. For example, 5,000 files of 7 KB
            // (35,840,000 bytes) are refused.
            bytes += new FileInfo(file).Length;
            if (bytes > MaxCollectedBytes) return $"Error: the matching files hold more than {MaxCollectedBytes / (1024 * 1024)} MB; one data file is not the place for them.";

            try
            {
                // Reparsed then reserialized: the output holds what the input file held, in the
                // form the serializer produces.
                var node = JsonNode.Parse(await File.ReadAllTextAsync(file, cancellationToken));
                // The JSON literal null parses to a null node; writing it as "null" keeps one item
                // per gathered file.
                items.Add(node == null ? "null" : node.ToJsonString(CollectJson));
            }
            catch (Exception ex) when (ex is System.Text.Json.JsonException or IOException or UnauthorizedAccessException)
            {
                // Skipped files are named relative to the gathered folder, and the result lists
                // the first 20.
                skipped.Add(Path.GetRelativePath(root, file));
            }
        }

        // Each item goes on its own line with a two-space indent; no items gives "[]".
        var list = items.Count == 0 ? "[]" : "[\n  " + string.Join(",\n  ", items) + "\n]";
        var file_content = asScript
            ? $"window.{variable} = {list};\n"
            : list + '\n';

        // The output passes WriteFile's checks (write path, binary target, leaked template). Only
        // an "Error" result is passed on; any other result, including a note that earlier content
        // was replaced, gives way to the summary below.
        var written = await WriteFile(outputPath, file_content, append: false, skipIfExists: false);
        if (written.StartsWith("Error", StringComparison.Ordinal)) return written;

        var result = $"Gathered {items.Count} file(s) matching '{pattern}' in '{root}' into {outputPath}"
            + (asScript ? $" as window.{variable}." : ".");
        if (skipped.Count > 0)
            result += $" Skipped {skipped.Count} that are not valid JSON or could not be read: "
                + string.Join(", ", skipped.Take(20)) + (skipped.Count > 20 ? ", …" : "") + ".";
        return result;
    }

    /// <summary>
    /// Anchors a relative path to the run folder, so CollectJsonFiles can be called with bare names
    /// like every other tool here.
    /// </summary>
    private string InRunFolder(string? path)
    {
        var root = _boundary?.AgentRoot ?? Directory.GetCurrentDirectory();
        if (string.IsNullOrWhiteSpace(path)) return root;
        // A rooted path is returned unchanged, even when it lies outside the run folder.
        return Path.IsPathRooted(path) ? path : Path.Combine(root, path);
    }

    /// <summary>
    /// Initializes file system tools.
    /// </summary>
    public FileSystemTools(
        IOptions<FilerAgentOptions> options,
        ILogger<FileSystemTools> logger,
        IAvailableToolsContext? availableToolsContext = null,
        FolderBoundary? boundary = null,
        DalraDex.Agent.Mcp.IFilerHostConnection? hostConnection = null,
        DalraDex.Agent.Diagnostics.IDefensiveEventReporter? defensiveEventReporter = null)
    {
        _options = options.Value;
        _logger = logger;
        _availableToolsContext = availableToolsContext;
        _boundary = boundary;
        _hostConnection = hostConnection;
        _defensiveEventReporter = defensiveEventReporter;
    }

    /// <summary>
    /// Reads the content of a file.
    /// </summary>
    [Description("Read the content of a file. For text files returns the content ('(empty file)' if empty); supports partial reads with startLine and lineCount. For binary documents (Office .docx/.xlsx/.pptx, PDF) it transparently returns the extracted text, so you can read or summarize a document directly — no separate memorize/search step needed. Images and archives return an actionable message.")]
    public async Task<string> ReadFile(
        [Description("Absolute file path (REQUIRED, do not omit). If the user provided a [WorkingPath: ...] context line, prepend it to the file name to form the absolute path.")] string path,
        [Description("Line number to start reading from (1-based)")] int? startLine = null,
        [Description("Number of lines to read")] int? lineCount = null)
    {
        if (!TryResolveReadPath(path, out var fullPath, out var denied)) return denied;
        if (!File.Exists(fullPath))
            return "Error: File not found: " + path + NotFoundHint(fullPath);

        var info = new FileInfo(fullPath);
        // The size limit is checked before the empty-file case and before any read.
        if (info.Length > _options.MaxFileReadSize)
            return $"Error: File too large ({info.Length:N0} bytes). Max: {_options.MaxFileReadSize:N0} bytes.";

        // An empty file has nothing to extract, and would otherwise be routed to the host as a "binary" doc.
        // Report it plainly instead.
        if (info.Length == 0)
            return "(empty file)";

        try
        {
            // Binary documents (Office/PDF) are not plain text — route them through host
            // document extraction instead of dumping raw bytes. Checked before the
            // partial-read branch so document extraction applies whenever line-based
            // reads are not requested.
            if (await IsLikelyBinaryAsync(fullPath))
                return await ReadBinaryDocumentAsync(fullPath);

            if (startLine.HasValue || lineCount.HasValue)
            {
                var lines = await File.ReadAllLinesAsync(fullPath);
                var start = Math.Max(0, (startLine ?? 1) - 1);
                var count = lineCount ?? lines.Length - start;
                // Lines are rejoined with Environment.NewLine, not with the file's own line
                // breaks.
                return string.Join(Environment.NewLine, lines.Skip(start).Take(count));
            }

            return await File.ReadAllTextAsync(fullPath);
        }
        catch (Exception ex)
        {
            // Any read failure comes back as Error text rather than as an exception.
            return $"Error: {ex.Message}";
        }
    }

    /// <summary>
    /// Heuristic binary detection: a NUL byte in the first ~8KB means binary. Binary
    /// document formats (Office OOXML, PDF, …) are zip/stream containers full of NULs.
    /// </summary>
    internal static bool LooksBinary(ReadOnlySpan<byte> sample) => sample.IndexOf((byte)0) >= 0;

    internal static bool ContainsLeakedToolCallTemplate(string? content) => LeakedToolCall.ContainsLeakedTemplate(content);

    /// <summary>
    /// Refuses a change that would destroy a binary file: writing text over an image, PDF, Office
    /// document or archive.
    /// </summary>
    private static async Task<string?> OverwritesBinaryAsync(string fullPath)
    {
        // A missing file, or one that cannot be sampled, lets the write go ahead, and the write
        // itself then reports any I/O failure.
        if (!File.Exists(fullPath)) return null;
        bool binary;
        try { binary = await IsLikelyBinaryAsync(fullPath); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
        return binary
            ? $"Error: '{Path.GetFileName(fullPath)}' is a binary file (an image, PDF, Office document or archive), and writing text into it would destroy it. Write the text to a separate file instead — for a record about this file, a file of its own beside it."
            : null;
    }

    private static async Task<bool> IsLikelyBinaryAsync(string fullPath)
    {
        // Only the first 8,000 bytes are sampled, so a NUL later in the file goes unseen.
        var buffer = new byte[8000];
        // FileShare.ReadWrite lets a file that another process holds open for writing still be
        // sampled.
        await using var fs = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var read = await fs.ReadAsync(buffer.AsMemory(0, buffer.Length));
        return LooksBinary(buffer.AsSpan(0, read));
    }

    /// <summary>
    /// Binary documents (Office/PDF/…) can't be read as plain text without dumping
    /// raw bytes. Delegate to the host's document extraction, which returns the text.
    /// </summary>
    private async Task<string> ReadBinaryDocumentAsync(string fullPath)
    {
        // Direct path: ask the host document extractor for the text itself, so the local LLM gets
        // immediate document content instead of a memorize → search_knowledge round-trip.
        if (_hostConnection != null)
        {
            try
            {
                var extracted = await _hostConnection.ReadDocumentAsync(fullPath);
                // Empty or whitespace-only extracted text falls through to the redirect message.
                if (!string.IsNullOrWhiteSpace(extracted)) return extracted;
            }
            catch (Exception ex)
            {
                // The failure is logged, not rethrown, so a host failure still yields the redirect
                // message.
                LogReadDocumentRouteFailed(_logger, fullPath, ex);
            }
        }

        // Redirect fallback: direct extraction unavailable (host unreachable, or no extractable text —
        // e.g. a scanned/image-only PDF). Point at the memorize → search_knowledge path.
        return $"Error: '{Path.GetFileName(fullPath)}' looks like a binary file (Office document, PDF, image, or archive) and cannot be read as plain text. If it is a document you want to analyze, use search_knowledge to read its extracted content (memorize the file first if it is not already indexed).";
    }

    /// <summary>
    /// Writes content to a file.
    /// </summary>
    [Description("Write content to a file. Creates the file if it doesn't exist. Can append to existing files. Keep each call under about 8,000 characters — a longer call is cut off before it arrives and nothing is written; write longer content in parts: the first part with append=false, every following part with append=true, in order, never repeating text already written. IMPORTANT: Never use WriteFile with empty content as a substitute for deletion. To delete a file, use the dedicated delete tool if available, or ask the user.")]
    public async Task<string> WriteFile(
        [Description("Absolute file path (REQUIRED, do not omit). If the user provided a [WorkingPath: ...] context line, prepend it to the file name to form the absolute path.")] string path,
        [Description("Content to write to the file")] string content,
        [Description("If true, append to file instead of overwriting")] bool append = false,
        [Description("If true and the file already exists, skip writing and return a skip notice instead of overwriting. Useful for idempotent output files like summaries.")] bool skipIfExists = false)
    {
        // Checks run in this order: path resolution, binary target, leaked template, empty
        // overwrite, then the append checks. The first refusal wins and nothing is written.
        if (!TryResolveWritePath(path, out var fullPath, out var denied)) return denied;
        // Refuse a write that would destroy a binary file, before any other check on the content.
        if (await OverwritesBinaryAsync(fullPath) is { } destroysBinary) return destroysBinary;

        // Refuse content that contains a leaked tool-call template fragment; the event is reported
        // when a reporter is configured.
        if (ContainsLeakedToolCallTemplate(content))
        {
            LogLeakedToolCallRejected(_logger, fullPath);
            if (_defensiveEventReporter != null)
                await _defensiveEventReporter.ReportAsync("leaked_tool_call_template", $"tool=WriteFile path={fullPath}");
            return "Error: content contains a leaked tool-call template fragment (the model's own next tool-call attempt was captured as literal text instead of being executed). The write was rejected to avoid corrupting the file — retry with only the intended file content.";
        }

        // Guard against empty-content writes that destroy existing files without purpose.
        // An empty content + overwrite on an existing file is almost never intentional outside
        // of a deletion code path, which should use DeleteFile instead.
        // Note: append=true with empty content is a legitimate no-op and is allowed.
        if (!append && content.Length == 0 && File.Exists(fullPath))
        {
            var deletionHint = _availableToolsContext?.IsAvailable(nameof(DeleteFile)) == true
                ? $"To delete a file, use the {nameof(DeleteFile)} tool instead."
                : "To delete a file, ask the user to delete it via Explorer — do not use WriteFile as a deletion substitute.";
            return "Error: Refusing to overwrite an existing file with empty content. " + deletionHint;
        }

        // Appending to a complete JSON document would leave two documents back to back.
        if (append && !string.IsNullOrWhiteSpace(content) && IsCompleteJsonDocument(fullPath))
            return $"Error: '{Path.GetFileName(fullPath)}' already holds a complete JSON document, and appending to it would make the file invalid JSON. To change it, write the whole document again with append=false.";

        // Appending after a complete page, or content that starts the file over, would leave two
        // copies back to back.
        if (append && !string.IsNullOrWhiteSpace(content))
        {
            if (IsCompleteHtmlDocument(fullPath))
                return "Error: '" + Path.GetFileName(fullPath) + "' is already a complete page (it ends with </html>), and appending would put a second page after it. To change the page, write the whole file again with append=false.";

            if (StartsTheFileOver(fullPath, content))
                return "Error: appending to '" + Path.GetFileName(fullPath) + "' would write a second copy of it after the first (both start the same way). To change it, write the whole file again with append=false.";
        }

        try
        {
            var directory = Path.GetDirectoryName(fullPath);
            if (directory != null && !Directory.Exists(directory))
                Directory.CreateDirectory(directory);

            // Idempotency: caller asks us to skip writing when the file already exists. This
            // keeps already-written files untouched during a second pass.
            if (skipIfExists && !append && File.Exists(fullPath))
                return $"Skipped: '{path}' already exists (skipIfExists=true)";

            if (append)
                await File.AppendAllTextAsync(fullPath, content);
            else
                await File.WriteAllTextAsync(fullPath, content);

            LogFileWritten(_logger, fullPath);

            // An overwrite of content this session already wrote is named in the result, so a
            // retried write does not read as progress. TryGetValue before AddOrUpdate, because
            // AddOrUpdate cannot say whether a key was there.
            var repeated = !append && _writtenThisSession.TryGetValue(fullPath, out var before) && before > 0
                ? before
                : 0;
            // An append adds to the stored count and an overwrite resets it. Writing 5,000
            // characters and then appending 3,000 stores 8,000; a later overwrite with 2,000
            // reports replacing 8,000 and stores 2,000. An empty overwrite stores 0, so the next
            // overwrite is not flagged.
            _writtenThisSession.AddOrUpdate(fullPath, content.Length, (_, written) => append ? written + content.Length : content.Length);

            if (repeated > 0)
                return $"Wrote {content.Length:N0} characters to '{path}', REPLACING the {repeated:N0} characters you wrote to it "
                    + "earlier in this session. If this was meant as the next part, the earlier part is gone: write the whole file again — the first part without append, every further part with append=true.";

            // Echo the path the call was given, not the one it was written to.
            return append
                ? $"Successfully appended {content.Length:N0} characters to '{path}'. To add more, call again with append=true."
                : $"Successfully wrote {content.Length:N0} characters to '{path}'. To add more content to this file, call again with append=true rather than rewriting it.";
        }
        catch (Exception ex)
        {
            return $"Error: {ex.Message}";
        }
    }

    /// <summary>
    /// Edits a file by replacing text.
    /// </summary>
    [Description("Edit a file by replacing specific text. Finds oldText and replaces with newText.")]
    public async Task<string> EditFile(
        [Description("Absolute file path (REQUIRED, do not omit). If the user provided a [WorkingPath: ...] context line, prepend it to the file name to form the absolute path.")] string path,
        [Description("The text to find and replace")] string oldText,
        [Description("The replacement text")] string newText)
    {
        if (!TryResolveWritePath(path, out var fullPath, out var denied)) return denied;
        if (!File.Exists(fullPath))
            return "Error: File not found: " + path + NotFoundHint(fullPath);
        // The file must exist before this check, since OverwritesBinaryAsync lets a missing path
        // through.
        if (await OverwritesBinaryAsync(fullPath) is { } destroysBinary) return destroysBinary;

        // An edit replaces content, so newText is checked the same way WriteFile checks content.
        if (ContainsLeakedToolCallTemplate(newText))
        {
            LogLeakedToolCallRejected(_logger, fullPath);
            if (_defensiveEventReporter != null)
                await _defensiveEventReporter.ReportAsync("leaked_tool_call_template", $"tool=EditFile path={fullPath}");
            return "Error: newText contains a leaked tool-call template fragment (the model's own next tool-call attempt was captured as literal text instead of being executed). The edit was rejected to avoid corrupting the file — retry with only the intended replacement text.";
        }

        try
        {
            var content = await File.ReadAllTextAsync(fullPath);
            if (!content.Contains(oldText, StringComparison.Ordinal))
                return "Error: oldText not found in file";

            // Every occurrence of oldText is replaced, not only the first. The search is ordinal,
            // so case and line endings must match exactly.
            var ordinal = content.Replace(oldText, newText, StringComparison.Ordinal);
            await File.WriteAllTextAsync(fullPath, ordinal);

            LogFileEdited(_logger, fullPath);
            return $"Successfully edited '{path}'";
        }
        catch (Exception ex)
        {
            return $"Error: {ex.Message}";
        }
    }

    /// <summary>
    /// Deletes a file permanently.
    /// </summary>
    [Description("Delete a file permanently. Use this tool when the user asks to delete or remove a file. This is a destructive operation.")]
    public Task<string> DeleteFile(
        [Description("Absolute file path (REQUIRED, do not omit). If the user provided a [WorkingPath: ...] context line, prepend it to the file name to form the absolute path.")] string path)
    {
        if (!TryResolveWritePath(path, out var fullPath, out var denied)) return Task.FromResult(denied);
        if (!File.Exists(fullPath))
        {
            // A directory at the path is not a file either: File.Delete removes only files and no-ops on
            // a directory, so the result must say so rather than claim the file "was deleted".
            if (Directory.Exists(fullPath))
                return Task.FromResult("Error: '" + path + "' is a directory, not a file. Use DeleteDirectory to delete folders (force=true for non-empty).");
            return Task.FromResult("Error: File not found: " + path + NotFoundHint(fullPath));
        }

        try
        {
            File.Delete(fullPath);
            LogFileDeleted(_logger, fullPath);
            return Task.FromResult("Successfully deleted '" + path + "'");
        }
        catch (Exception ex)
        {
            return Task.FromResult("Error: " + ex.Message);
        }
    }

    /// <summary>
    /// Deletes a directory.
    /// </summary>
    [Description("Delete a directory. Empty directories are deleted immediately. Non-empty directories require force=true (destructive — cannot be undone). Use DeleteFile for individual files.")]
    public Task<string> DeleteDirectory(
        [Description("Absolute directory path (REQUIRED, do not omit). If the user provided a [WorkingPath: ...] context line, use it as the base.")] string path,
        [Description("If true, delete the directory even if it contains files or subdirectories. DANGEROUS — all contents are permanently removed.")] bool force = false)
    {
        if (!TryResolveWritePath(path, out var fullPath, out var denied)) return Task.FromResult(denied);
        if (!Directory.Exists(fullPath))
        {
            // A file at the path is not a directory either: report it rather than a no-op delete.
            if (File.Exists(fullPath))
                return Task.FromResult("Error: '" + path + "' is a file, not a directory. Use DeleteFile to delete files.");
            return Task.FromResult("Error: Directory not found: " + path);
        }

        try
        {
            // Emptiness is decided before the delete, so an empty directory is deleted even with
            // force=false.
            var isEmpty = !Directory.EnumerateFileSystemEntries(fullPath).Any();

            if (!isEmpty && !force)
                return Task.FromResult("Error: Directory is not empty. Use force=true to delete recursively (destructive — cannot be undone).");

            Directory.Delete(fullPath, recursive: true);
            LogDirectoryDeleted(_logger, fullPath);
            return Task.FromResult("Successfully deleted directory '" + path + "'");
        }
        catch (Exception ex)
        {
            return Task.FromResult("Error: " + ex.Message);
        }
    }

    /// <summary>
    /// Moves or renames a file.
    /// </summary>
    [Description("Move or rename a file. The destination folder is created if it does not exist — no placeholder file is needed to make one.")]
    public Task<string> MoveFile(
        [Description("Absolute source file path (REQUIRED). Use the [WorkingPath: ...] context as base when needed.")] string source,
        [Description("Absolute destination file path (REQUIRED). Use the [WorkingPath: ...] context as base when needed.")] string destination,
        [Description("Action when destination exists: 'error' (default), 'overwrite', or 'rename' (auto-suffix)")] string onConflict = "error")
    {
        // The source is resolved for writing too, because a move removes it.
        if (!TryResolveWritePath(source, out var srcFull, out var srcDenied)) return Task.FromResult(srcDenied);
        if (!TryResolveWritePath(destination, out var dstFull, out var dstDenied)) return Task.FromResult(dstDenied);

        if (!File.Exists(srcFull))
            return Task.FromResult("Error: Source file not found: " + source);

        try
        {
            // The destination folder is created before the conflict check, so it remains even when
            // the move is refused.
            var dir = Path.GetDirectoryName(dstFull);
            if (dir != null && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            if (File.Exists(dstFull))
            {
                // onConflict is case-insensitive, and any value other than overwrite or rename
                // refuses the move.
                switch (onConflict.ToLowerInvariant())
                {
                    case "overwrite":
                        File.Move(srcFull, dstFull, overwrite: true);
                        LogFileMoved(_logger, srcFull, dstFull);
                        return Task.FromResult($"Successfully moved '{source}' to '{destination}' (overwritten)");
                    case "rename":
                        dstFull = GenerateUniquePath(dstFull);
                        File.Move(srcFull, dstFull, overwrite: false);
                        LogFileMoved(_logger, srcFull, dstFull);
                        var newName = Path.GetFileName(dstFull);
                        // Only the generated file name is echoed, since the caller did not choose
                        // it.
                        return Task.FromResult($"Successfully moved '{source}' to '{newName}' (renamed to avoid conflict)");
                    default:
                        return Task.FromResult("Error: Destination already exists: " + destination + ". Use onConflict='overwrite' or 'rename'.");
                }
            }

            // A destination that appears after the check makes File.Move throw, which comes back
            // as an Error result.
            File.Move(srcFull, dstFull, overwrite: false);
            LogFileMoved(_logger, srcFull, dstFull);
            return Task.FromResult($"Successfully moved '{source}' to '{destination}'");
        }
        catch (Exception ex)
        {
            return Task.FromResult("Error: " + ex.Message);
        }
    }

    /// <summary>
    /// Resolves a path for a write-intent tool, enforcing the folder boundary when one is
    /// configured and the denylist. Returns false with a refusal message when either rejects it.
    /// </summary>
    private bool TryResolveWritePath(string? path, out string fullPath, out string denied)
    {
        try
        {
            // Without a boundary any path normalizes; with one, NormalizeWritePath may refuse the
            // path by throwing.
            fullPath = _boundary == null
                ? PathHelper.NormalizePath(path)
                : _boundary.NormalizeWritePath(path);
        }
        catch (InvalidOperationException ex)
        {
            // FolderBoundary throws InvalidOperationException for a path it refuses.
            LogWriteDeniedByBoundary(_logger, path ?? string.Empty, ex.Message);
            fullPath = string.Empty;
            denied = "Error: " + ex.Message;
            return false;
        }

        // The denylist applies after the boundary, whichever normalization ran.
        return PassesDenylist(path ?? string.Empty, fullPath, out denied);
    }

    /// <summary>
    /// Resolves a path for a read-only use. Reads pass the denylist just as writes do, but the
    /// folder boundary is only observed for them, never enforced.
    /// </summary>
    private bool TryResolveReadPath(string? path, out string fullPath, out string denied)
    {
        // This only logs; the read goes ahead whatever the scope.
        ObserveReadScope(path);
        fullPath = PathHelper.NormalizePath(path);
        return PassesDenylist(path ?? string.Empty, fullPath, out denied);
    }

    /// <summary>
    /// Whether a .json file about to be appended to already parses as a complete document. Files
    /// over 4 MB are not parsed and are treated as not complete.
    /// </summary>
    internal static bool IsCompleteJsonDocument(string fullPath)
    {
        if (!string.Equals(Path.GetExtension(fullPath), ".json", StringComparison.OrdinalIgnoreCase))
            return false;

        var info = new FileInfo(fullPath);
        // An empty file, or one over 4 MB, counts as not complete, so an append to it is allowed.
        if (!info.Exists || info.Length == 0 || info.Length > 4L * 1024 * 1024)
            return false;

        try
        {
            // The whole file must parse as one document. Whitespace-only content fails to parse
            // and counts as not complete.
            using var document = JsonDocument.Parse(File.ReadAllText(fullPath));
            return true;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Whether an append of this content would write a second copy of the file: for a format that
    /// is read back whole, the file's first non-blank line (at least 8 characters) reappears at the
    /// start of what is being written. Read failures allow the write through.
    /// </summary>
    internal static bool StartsTheFileOver(string fullPath, string content)
    {
        if (!StatementFormats.Contains(Path.GetExtension(fullPath)))
            return false;

        string? first;
        try
        {
            using var stream = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new StreamReader(stream);
            // Blank lines are skipped, so the first non-blank line is the one compared.
            do first = reader.ReadLine();
            while (first != null && first.Trim().Length == 0);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }

        var firstLine = first?.Trim();
        // A first line shorter than 8 characters, such as "}" or "];", never counts, so parts that
        // merely open the same short way are still appended.
        return firstLine != null
            && firstLine.Length >= 8
            && content.TrimStart().StartsWith(firstLine, StringComparison.Ordinal);
    }

    /// <summary>
    /// Whether appending to this page would put a second complete document after the first: the
    /// file already ends with <c>&lt;/html&gt;</c>.
    /// </summary>
    internal static bool IsCompleteHtmlDocument(string fullPath)
    {
        var extension = Path.GetExtension(fullPath);
        if (!extension.Equals(".html", StringComparison.OrdinalIgnoreCase) &&
            !extension.Equals(".htm", StringComparison.OrdinalIgnoreCase))
            return false;

        try
        {
            using var stream = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            if (stream.Length == 0) return false;
            // Only the last 512 bytes are decoded, and a character split at the window start does
            // not affect the end-of-file check.
            var window = (int)Math.Min(stream.Length, 512);
            stream.Seek(-window, SeekOrigin.End);
            var tail = new byte[window];
            stream.ReadExactly(tail);
            return Encoding.UTF8.GetString(tail).TrimEnd().EndsWith("</html>", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>Decides the access with the denylist; a refused path gets the shared refusal message.</summary>
    private bool PassesDenylist(string path, string fullPath, out string denied)
    {
        var reason = DalraDex.Security.PathDenylist.GetDenialReason(fullPath);
        if (reason == null)
        {
            denied = string.Empty;
            return true;
        }

        LogDeniedByDenylist(_logger, fullPath, reason);
        denied = "Error: " + DalraDex.Security.PathDenylist.RefusalMessage(path, reason);
        return false;
    }

    /// <summary>
    /// Logs a read outside the agent folder; never blocks. Denylisted paths are refused by PassesDenylist.
    /// </summary>
    private void ObserveReadScope(string? path)
    {
        if (_boundary != null && !_boundary.IsWithinReadScope(path))
            LogReadOutsideScope(_logger, path ?? string.Empty, _boundary.AgentRoot ?? string.Empty);
    }

    /// <summary>
    /// Suggests files the folder actually holds when a name is not found: names that start with the
    /// asked name or share its stem first, then the closest by edit distance. A folder that cannot be
    /// listed yields no suggestions.
    /// </summary>
    internal static string NotFoundHint(string fullPath)
    {
        var directory = Path.GetDirectoryName(fullPath);
        var asked = Path.GetFileName(fullPath);
        if (string.IsNullOrEmpty(directory) || string.IsNullOrEmpty(asked) || !Directory.Exists(directory))
            return string.Empty;

        List<(string Path, bool Contains, int Distance)> ranked;
        try
        {
            // Only the top level of the folder is ranked, and at most 20,000 files of it.
            ranked = Directory.EnumerateFiles(directory)
                .Take(20000)
                .Where(p => !DalraDex.Security.PathDenylist.IsDenied(p))
                .Select(p =>
                {
                    var name = Path.GetFileName(p);
                    var stem = Path.GetFileNameWithoutExtension(name);
                    // Asked "report", this matches "report.txt" and "report_old.md" by prefix.
                    // Asked "notes", it matches "notes.md" by stem.
                    var contains = name.StartsWith(asked, StringComparison.OrdinalIgnoreCase)
                        || (stem.Length > 0 && asked.Equals(stem, StringComparison.OrdinalIgnoreCase));
                    return (Path: p, Contains: contains, Distance: EditDistance(asked, name));
                })
                // A prefix or same-stem hit reaches any file; an unrelated name has to read like one.
                .Where(c => c.Contains || c.Distance <= Math.Max(2, Path.GetFileName(c.Path).Length / 3))
                .OrderBy(c => c.Contains ? 0 : 1)
                .ThenBy(c => c.Distance)
                .ThenBy(c => c.Path, StringComparer.OrdinalIgnoreCase)
                .Take(MaxNotFoundSuggestions)
                .ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return string.Empty;
        }

        if (ranked.Count == 0)
            return string.Empty;
        // Backslashes are shown as forward slashes.
        return " — did you mean: " + string.Join(", ", ranked.Select(c => c.Path.Replace('\\', '/'))) + "?";
    }

    /// <summary>
    /// Levenshtein distance over char, lowercased first.
    /// </summary>
    private static int EditDistance(string a, string b)
    {
        a = a.ToLowerInvariant();
        b = b.ToLowerInvariant();
        // Two rows are kept and swapped, so memory grows with the length of b only.
        var previous = new int[b.Length + 1];
        var current = new int[b.Length + 1];
        for (var j = 0; j <= b.Length; j++) previous[j] = j;
        for (var i = 1; i <= a.Length; i++)
        {
            current[0] = i;
            for (var j = 1; j <= b.Length; j++)
                current[j] = Math.Min(Math.Min(current[j - 1] + 1, previous[j] + 1), previous[j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
            (previous, current) = (current, previous);
        }

        // After the last swap the finished row is in previous; an empty a gives b.Length.
        return previous[b.Length];
    }

    /// <summary>
    /// Generates a unique path by appending a counter suffix (e.g. file_1.txt, file_2.txt).
    /// </summary>
    private static string GenerateUniquePath(string path)
    {
        var dir = Path.GetDirectoryName(path) ?? ".";
        var name = Path.GetFileNameWithoutExtension(path);
        var ext = Path.GetExtension(path);
        const int maxAttempts = 1000;
        // This tries name_1 through name_999, then falls back to a GUID suffix.
        for (var i = 1; i < maxAttempts; i++)
        {
            var candidate = Path.Combine(dir, $"{name}_{i}{ext}");
            if (!File.Exists(candidate)) return candidate;
        }

        return Path.Combine(dir, $"{name}_{Guid.NewGuid():N}{ext}");
    }

    /// <summary>
    /// Copies a file to a new location.
    /// </summary>
    [Description("Copy a file to a new location. The destination folder is created if it does not exist.")]
    public Task<string> CopyFile(
        [Description("Absolute source file path (REQUIRED). Use the [WorkingPath: ...] context as base when needed.")] string source,
        [Description("Absolute destination file path (REQUIRED). Use the [WorkingPath: ...] context as base when needed.")] string destination)
    {
        // The source is read-resolved, so the folder boundary is only observed for it; the
        // destination is write-resolved.
        if (!TryResolveReadPath(source, out var srcFull, out var srcDenied)) return Task.FromResult(srcDenied);
        if (!TryResolveWritePath(destination, out var dstFull, out var dstDenied)) return Task.FromResult(dstDenied);

        if (!File.Exists(srcFull))
            return Task.FromResult("Error: Source file not found: " + source);

        try
        {
            var dir = Path.GetDirectoryName(dstFull);
            if (dir != null && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            // An existing destination makes File.Copy throw, which is returned as an Error result.
            File.Copy(srcFull, dstFull, overwrite: false);
            return Task.FromResult($"Successfully copied '{source}' to '{destination}'");
        }
        catch (Exception ex)
        {
            return Task.FromResult("Error: " + ex.Message);
        }
    }

    /// <summary>
    /// Lists files in a directory.
    /// </summary>
    [Description("List files and directories in a given path.")]
    public Task<string> ListDirectory(
        [Description("Absolute directory path (REQUIRED). From [WorkingPath: D:/foo] context pass D:/foo here; combine with subfolder name if needed.")] string path,
        [Description("Whether to list recursively")] bool recursive = false,
        CancellationToken cancellationToken = default)
    {
        if (!TryResolveReadPath(path, out var fullPath, out var denied)) return Task.FromResult(denied);
        if (!Directory.Exists(fullPath))
            return Task.FromResult("Error: Directory not found: " + path);

        try
        {
            // The walk carries the bound; secret files drop out here like everywhere else the names show up.
            var walk = new DalraDex.IO.BoundedFileWalk(20000, ListDuration, cancellationToken);
            var entries = walk.Entries(fullPath, recursive, DalraDex.Agent.Config.FilerConfigLoader.IsFilerMarkerPath)
                .Where(x => x.IsDirectory || !DalraDex.Security.PathDenylist.IsSecretFile(x.RelativePath))
                .ToList();
            WalkStats.Report(walk);

            var results = new List<string>();
            // Directories come before files, and each group keeps walk order.
            foreach (var dir in entries.Where(x => x.IsDirectory)) results.Add($"[DIR]  {dir.RelativePath}");
            foreach (var file in entries.Where(x => !x.IsDirectory)) results.Add($"[FILE] {file.RelativePath} ({file.Length:N0} bytes)");

            if (results.Count == 0)
                return Task.FromResult("Directory is empty.");

            // Cap the number of entries shown, so a wide recursive listing cannot overflow the context window.
            var shown = results.Count <= MaxListedEntries ? results : results.Take(MaxListedEntries);
            var overrunNote = results.Count > MaxListedEntries
                ? $"\n... ({results.Count - MaxListedEntries:N0} more not shown)"
                : "";
            var stopNote = walk.StoppedBecause is { } bound
                ? $"\n(stopped at {bound} after {walk.Visited:N0} entries — list a sub-folder, or without recursion)"
                : "";
            return Task.FromResult(string.Join(Environment.NewLine, shown) + overrunNote + stopNote);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return Task.FromResult("Error: " + ex.Message);
        }
    }

    /// <summary>
    /// Logs file writes.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Information, Message = "File written: {Path}")]
    private static partial void LogFileWritten(ILogger logger, string path);

    /// <summary>
    /// Logs file edits.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Information, Message = "File edited: {Path}")]
    private static partial void LogFileEdited(ILogger logger, string path);

    /// <summary>
    /// Logs file deletions.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Information, Message = "File deleted: {Path}")]
    private static partial void LogFileDeleted(ILogger logger, string path);

    /// <summary>
    /// Logs directory deletions.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Information, Message = "Directory deleted: {Path}")]
    private static partial void LogDirectoryDeleted(ILogger logger, string path);

    /// <summary>
    /// Logs file moves.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Information, Message = "File moved: {Source} -> {Destination}")]
    private static partial void LogFileMoved(ILogger logger, string source, string destination);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Write denied by folder boundary: {Path} — {Reason}")]
    private static partial void LogWriteDeniedByBoundary(ILogger logger, string path, string reason);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Path refused by the denylist (HD-180): {Path} — {Reason}")]
    private static partial void LogDeniedByDenylist(ILogger logger, string path, string reason);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Read outside agent folder boundary (observe-only, not blocked): {Path} — agent root {AgentRoot}")]
    private static partial void LogReadOutsideScope(ILogger logger, string path, string agentRoot);

    [LoggerMessage(Level = LogLevel.Warning, Message = "read_document routing failed for binary file, falling back to redirect: {Path}")]
    private static partial void LogReadDocumentRouteFailed(ILogger logger, string path, Exception exception);

    [LoggerMessage(Level = LogLevel.Warning, Message = "WriteFile rejected: content contains a leaked tool-call template fragment: {Path}")]
    private static partial void LogLeakedToolCallRejected(ILogger logger, string path);
}
