using FluxFeed.Domain.Entities;
using FluxFeed.Domain.Enums;
using FluxFeed.Interfaces;
using DalraDex.Rag.Options;
using DalraDex.Security;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace DalraDex.Rag.Services;

/// <summary>
/// Service for managing the FluxFeed vault in DalraDex.
/// Provides high-level file memorization operations with path safety, size
/// guards and supported-format checks.
/// </summary>
public sealed partial class FilerVaultService
{
    private readonly IVault _vault;
    private readonly FilerRagOptions _options;
    private readonly IUrlContentExtractor? _urlContentExtractor;
    private readonly UrlFileContentService? _urlFileService;
    private readonly SupportedFormats? _supportedFormats;
    private readonly ILogger<FilerVaultService> _logger;
    private readonly EmbeddingDriftState? _drift;
    private readonly VaultChangeBus? _changeBus;

    public FilerVaultService(
        IVault vault,
        IOptions<FilerRagOptions> options,
        ILogger<FilerVaultService> logger,
        IUrlContentExtractor? urlContentExtractor = null,
        UrlFileContentService? urlFileService = null,
        SupportedFormats? supportedFormats = null,
        EmbeddingDriftState? drift = null,
        VaultChangeBus? changeBus = null)
    {
        _vault = vault;
        _options = options.Value;
        _urlContentExtractor = urlContentExtractor;
        _urlFileService = urlFileService;
        _supportedFormats = supportedFormats;
        _logger = logger;
        _drift = drift;
        _changeBus = changeBus;
    }

    /// <summary>
    /// Publishes a vault mutation on the change bus.
    /// <paramref name="kind"/> is <c>memorized</c> or <c>unmemorized</c>;
    /// <paramref name="path"/> is null when the touched set is not attributable
    /// to one path (e.g. batch unmemorize).
    /// </summary>
    private void NotifyChanged(string kind, string? path)
    {
        // Without a change bus, publishing does nothing.
        _changeBus?.Publish(new VaultChangeEvent(kind, path));
    }

    /// <summary>
    /// Memorizes a local file into the vault.
    /// </summary>
    /// <param name="filePath">Path to the file to memorize.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>Result containing success status and entry hash.</returns>
    public async Task<MemorizeResult> MemorizeFileAsync(string filePath, CancellationToken ct = default)
    {
        var normalizedPath = PathHelper.NormalizePath(filePath);

        var allowedBasePaths = _options.AllowedBasePaths;
        // A null or empty list places no base-path restriction on memorization.
        if (allowedBasePaths is not null && allowedBasePaths.Count > 0)
        {
            var isAllowed = false;
            foreach (var basePath in allowedBasePaths)
            {
                var normalizedBase = PathHelper.NormalizePath(basePath);
                // A trailing separator is appended so that a base of "/data/docs" does not admit
                // "/data/docs-private/x" through a plain prefix match.
                if (!normalizedBase.EndsWith(Path.DirectorySeparatorChar))
                {
                    normalizedBase += Path.DirectorySeparatorChar;
                }

                // The second test admits a path equal to the base directory itself, which the
                // separator-terminated prefix would miss.
                if (normalizedPath.StartsWith(normalizedBase, StringComparison.OrdinalIgnoreCase)
                    || normalizedPath.Equals(normalizedBase.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
                {
                    isAllowed = true;
                    break;
                }
            }

            // The base check runs before the existence check, so a path outside every base gets
            // this rejection whether or not it exists.
            if (!isAllowed)
            {
                LogPathRejected(_logger, normalizedPath);
                return new MemorizeResult
                {
                    Success = false,
                    Error = $"Path '{normalizedPath}' is outside allowed base directories"
                };
            }
        }

        if (!File.Exists(normalizedPath))
        {
            return new MemorizeResult
            {
                Success = false,
                Error = $"File not found: {normalizedPath}"
            };
        }

        var fileInfo = new FileInfo(normalizedPath);

        // Symbolic links are rejected: a link inside an allowed base can point
        // at an excluded location.
        if (fileInfo.LinkTarget is not null)
        {
            LogSymlinkRejected(_logger, normalizedPath, fileInfo.LinkTarget);
            return new MemorizeResult
            {
                Success = false,
                Error = $"Symbolic links are not allowed: '{normalizedPath}' -> '{fileInfo.LinkTarget}'"
            };
        }

        // The denylist is checked on the normalized path, after the symlink check, so a link is
        // refused before its path is weighed.
        var denylistReason = PathDenylist.GetDenialReason(normalizedPath);
        if (denylistReason is not null)
        {
            LogDenylistRejected(_logger, normalizedPath, denylistReason);
            return new MemorizeResult
            {
                Success = false,
                Error = $"Refusing to memorize '{normalizedPath}': {denylistReason}"
            };
        }

        var fileSizeBytes = fileInfo.Length;
        // The arithmetic is done in long to avoid int overflow. For example, 50 MB gives
        // 52,428,800 bytes.
        var maxSizeBytes = _options.MaxFileSizeMB * 1024L * 1024L;

        if (fileSizeBytes > maxSizeBytes)
        {
            return new MemorizeResult
            {
                Success = false,
                FileSizeBytes = fileSizeBytes,
                Error = $"File exceeds maximum size of {_options.MaxFileSizeMB}MB"
            };
        }

        // A URL shortcut is recognized only when the URL file service was supplied. Otherwise it
        // goes through the normal format check and pipeline.
        var isUrlFile = _urlFileService is not null && UrlFileContentService.IsUrlFile(normalizedPath);

        // Reject anything the pipeline could not have extracted text from, up
        // front, so the caller gets a human message rather than a raw library
        // error. URL shortcuts bypass this (they are plain text).
        if (!isUrlFile && _supportedFormats is not null && !_supportedFormats.IsSupported(normalizedPath))
        {
            var extension = Path.GetExtension(normalizedPath);
            LogUnsupportedFormat(_logger, normalizedPath, extension);
            return new MemorizeResult
            {
                Success = false,
                FilePath = normalizedPath,
                FileSizeBytes = fileSizeBytes,
                Error = $"File format '{extension}' is not supported for memorization"
            };
        }

        string? largeFileWarning = null;
        var warnFileSizeBytes = _options.LargeFile.WarnFileSizeMB * 1024L * 1024L;
        // A warning threshold of zero or less disables the large-file warning.
        if (warnFileSizeBytes > 0 && fileSizeBytes > warnFileSizeBytes)
        {
            var sizeMB = fileSizeBytes / (1024.0 * 1024.0);
            largeFileWarning = $"Large file ({sizeMB:F1} MB). Processing may take significant time.";
            LogLargeFile(_logger, normalizedPath, fileSizeBytes);
        }

        LogMemorizing(_logger, normalizedPath);

        try
        {
            if (isUrlFile)
            {
                var urlResult = await MemorizeUrlFileAsync(normalizedPath, fileSizeBytes, largeFileWarning, ct);
                // The event names the result's path when set, falling back to the shortcut's own
                // path.
                if (urlResult.Success)
                    NotifyChanged("memorized", urlResult.FilePath ?? normalizedPath);
                return urlResult;
            }

            var outcome = await MemorizeAndAwaitOutcomeAsync(normalizedPath, fileSizeBytes, largeFileWarning, ct);
            if (outcome.Success)
                NotifyChanged("memorized", normalizedPath);
            return outcome;
        }
        catch (Exception ex)
        {
            LogMemorizeFailed(_logger, normalizedPath, ex);
            return new MemorizeResult
            {
                Success = false,
                FileSizeBytes = fileSizeBytes,
                Error = ex.Message,
                Code = MemorizeFailureCodes.For(ex, null)
            };
        }
    }

    /// <summary>
    /// Hands the file to the vault, then waits up to <see cref="FilerRagOptions.MemorizePipelineWaitSeconds"/>
    /// for its pipeline to settle. An entry that ends at <see cref="ProcessingStage.Error"/> is a failure with
    /// the vault's own error; otherwise the result reports the stage the entry reached.
    /// </summary>
    private async Task<MemorizeResult> MemorizeAndAwaitOutcomeAsync(
        string normalizedPath, long fileSizeBytes, string? warning, CancellationToken ct)
    {
        var entry = await _vault.MemorizeAsync(normalizedPath, ct);
        // Polling stops at Active or Error, or at the deadline. The vault is asked again every 250
        // ms, and a null lookup keeps the last entry seen. An entry still mid-pipeline at the
        // deadline is reported as a success with its current Stage. Cancelling the token makes the
        // delay throw, and the caller's catch turns that into a failure result.
        var deadline = DateTime.UtcNow.AddSeconds(_options.MemorizePipelineWaitSeconds);
        while (entry.Stage is not (ProcessingStage.Active or ProcessingStage.Error) && DateTime.UtcNow < deadline)
        {
            await Task.Delay(TimeSpan.FromMilliseconds(250), ct);
            entry = await _vault.GetAsync(normalizedPath, ct) ?? entry;
        }

        if (entry.Stage == ProcessingStage.Error)
        {
            return new MemorizeResult
            {
                Success = false,
                FilePath = normalizedPath,
                FileSizeBytes = fileSizeBytes,
                Error = entry.LastError ?? "The document could not be processed",
                Code = MemorizeFailureCodes.For(null, entry.LastError)
            };
        }

        // Drift is marked only for outcomes that did not end at Error, including ones that timed
        // out before Active.
        _drift?.MarkReindexed(normalizedPath);
        LogMemorized(_logger, normalizedPath, entry.FilepathHash);
        return BuildSuccessResult(normalizedPath, entry, fileSizeBytes, warning);
    }

    /// <summary>
    /// Builds the success result for a memorized file, including its
    /// processing stage.
    /// </summary>
    private static MemorizeResult BuildSuccessResult(
        string normalizedPath, VaultEntry entry, long fileSizeBytes, string? warning) => new()
    {
        Success = true,
        FilePath = normalizedPath,
        EntryHash = entry.FilepathHash,
        FileSizeBytes = fileSizeBytes,
        Warning = warning,
        Stage = entry.Stage.ToString(),
        Message = "Successfully memorized '" + Path.GetFileName(normalizedPath) + "'"
    };

    /// <summary>
    /// Memorizes web page content from a URL directly.
    /// Fetches the page content through the URL extractor and memorizes it.
    /// </summary>
    /// <param name="url">The URL to fetch and memorize.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>Result containing success status and entry hash.</returns>
    public async Task<MemorizeResult> MemorizeWebPageAsync(string url, CancellationToken ct = default)
    {
        // Without an extractor no fetch is attempted and the call fails immediately.
        if (_urlContentExtractor is null)
        {
            return new MemorizeResult
            {
                Success = false,
                Error = "URL file support is not enabled. Set FilerRag:UrlFile:Enabled = true."
            };
        }

        LogMemorizing(_logger, url);

        var urlResult = await _urlContentExtractor.ExtractFromUrlAsync(url, ct);
        // A success flag without a content path is treated as a failure.
        if (!urlResult.Success || string.IsNullOrWhiteSpace(urlResult.ContentFilePath))
        {
            return new MemorizeResult
            {
                Success = false,
                Error = urlResult.Error ?? "Failed to extract web page content"
            };
        }

        try
        {
            var entry = await _vault.MemorizeAsync(urlResult.ContentFilePath, ct);
            // The size falls back to 0 when the extracted content file no longer exists.
            var fileSizeBytes = File.Exists(urlResult.ContentFilePath)
                ? new FileInfo(urlResult.ContentFilePath).Length
                : 0L;

            LogMemorizedUrl(_logger, urlResult.ContentFilePath, url, entry.FilepathHash);
            // Unlike the local-file path, the web page path publishes the event itself, since it
            // does not go through MemorizeFileAsync.
            NotifyChanged("memorized", urlResult.ContentFilePath);

            var titleInfo = string.IsNullOrWhiteSpace(urlResult.Title)
                ? string.Empty
                : " (" + urlResult.Title + ")";

            return new MemorizeResult
            {
                Success = true,
                FilePath = urlResult.ContentFilePath,
                EntryHash = entry.FilepathHash,
                FileSizeBytes = fileSizeBytes,
                Message = "Successfully memorized web page '" + url + "'" + titleInfo
            };
        }
        catch (Exception ex)
        {
            LogMemorizeFailed(_logger, url, ex);
            // This failure result carries no path or size, only the message.
            return new MemorizeResult
            {
                Success = false,
                Error = ex.Message
            };
        }
    }

    /// <summary>
    /// Removes a file from the vault.
    /// </summary>
    /// <param name="filePath">Path of the file to remove.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>True if successfully removed.</returns>
    public async Task<bool> UnmemorizeFileAsync(string filePath, CancellationToken ct = default)
    {
        var normalizedPath = PathHelper.NormalizePath(filePath);

        LogUnmemorizing(_logger, normalizedPath);

        try
        {
            // FluxFeed owns cleanup of the entry and its artifacts.
            await _vault.RemoveAsync(normalizedPath, ct);
            // The event is published only after RemoveAsync returns without throwing.
            NotifyChanged("unmemorized", normalizedPath);
            return true;
        }
        catch (Exception ex)
        {
            // The entry may still be present; report the failure rather than
            // claiming success.
            LogUnmemorizeFailed(_logger, normalizedPath, ex);
            return false;
        }
    }

    /// <summary>
    /// Removes multiple files from the vault in one FluxFeed call.
    /// </summary>
    /// <param name="filePaths">Paths of the files to remove.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The number of files removed.</returns>
    public async Task<int> UnmemorizeFilesAsync(IEnumerable<string> filePaths, CancellationToken ct = default)
    {
        // The paths are materialized once, outside the try, so the count and the batch call see
        // the same list. A failure while normalizing propagates to the caller instead of returning
        // 0.
        var paths = filePaths.Select(p => PathHelper.NormalizePath(p)).ToList();

        // Empty input makes no vault call and publishes no event.
        if (paths.Count == 0)
        {
            return 0;
        }

        LogUnmemorizingBatch(_logger, paths.Count);

        try
        {
            // One batch call for all paths.
            await _vault.RemoveAsync(paths, ct);
            // A batch removal publishes a single event with no path.
            NotifyChanged("unmemorized", null);
            // The result is the number of paths supplied, duplicates included, not a count
            // confirmed by the vault.
            return paths.Count;
        }
        catch (Exception ex)
        {
            // Report zero rather than the requested count when the batch fails.
            LogUnmemorizeBatchFailed(_logger, paths.Count, ex);
            return 0;
        }
    }

    /// <summary>
    /// Gets the current status of the vault.
    /// </summary>
    public async Task<FilerVaultStatus> GetStatusAsync(CancellationToken ct = default)
    {
        // The three vault queries run one after another, not concurrently.
        var status = await _vault.StatusAsync(ct);
        var audit = await _vault.AuditIndexAsync(ct);
        var storageSize = await _vault.GetStorageSizeAsync(ct);
        return new FilerVaultStatus(status, audit, storageSize);
    }

    /// <summary>
    /// Gets information about a specific file.
    /// </summary>
    /// <param name="filePath">Path of the file.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>Vault entry if found, null otherwise.</returns>
    public async Task<VaultEntry?> GetFileInfoAsync(string filePath, CancellationToken ct = default)
    {
        var normalizedPath = PathHelper.NormalizePath(filePath);
        return await GetLiveEntryAsync(normalizedPath, ct);
    }

    /// <summary>
    /// Resolves the extracted markdown backing a memorized file, memorizing the
    /// file on demand when needed. Shared by the read and section surfaces so
    /// both report identical errors and content.
    /// </summary>
    private async Task<(string? Text, string? Error)> ResolveDocumentMarkdownAsync(
        string filePath, CancellationToken ct)
    {
        var normalizedPath = PathHelper.NormalizePath(filePath);

        var pathDenial = PathDenylist.GetDenialReason(normalizedPath);
        if (pathDenial is not null)
        {
            return (null, "Error: " + PathDenylist.RefusalMessage(normalizedPath, pathDenial));
        }

        if (!File.Exists(normalizedPath))
        {
            return (null, "Error: File not found: " + filePath);
        }

        // A removal-residue entry reads as null here, so a file being removed is memorized again
        // on demand.
        var entry = await GetLiveEntryAsync(normalizedPath, ct);
        // "Already memorized" means the extracted text exists, not merely that
        // FluxFeed has a tracking record.
        var hasExtractedContent = entry is { RefinedExists: true } or { ExtractedExists: true };

        if (entry is null || !hasExtractedContent)
        {
            // Memorizing on demand goes through every path, denylist, size and format check, so a
            // file outside the allowed bases comes back as an extraction error.
            var memorized = await MemorizeFileAsync(normalizedPath, ct);
            if (!memorized.Success)
            {
                return (null, $"Error: could not extract '{Path.GetFileName(normalizedPath)}': {memorized.Error}");
            }
            // This re-reads the entry directly from the vault, without the removal-residue filter
            // used above.
            entry = await _vault.GetAsync(normalizedPath, ct);
        }

        // Refined markdown is preferred over the plain extraction when both exist.
        var mdPath = entry?.RefinedExists == true ? entry.RefinedMdPath
                   : entry?.ExtractedExists == true ? entry.ExtractedMdPath
                   : null;

        // A recorded markdown path can still be missing on disk, and that case gets the same error
        // as having no path.
        if (mdPath is null || !File.Exists(mdPath))
        {
            return (null, $"Error: no extracted content is available for '{Path.GetFileName(normalizedPath)}'. "
                        + "Use search_knowledge to query its indexed content instead.");
        }

        string content;
        try
        {
            content = await File.ReadAllTextAsync(mdPath, ct);
        }
        catch (Exception ex)
        {
            LogReadDocumentFailed(_logger, mdPath, ex);
            return (null, $"Error: failed to read extracted content for '{Path.GetFileName(normalizedPath)}': {ex.Message}");
        }

        return (content, null);
    }

    /// <summary>
    /// Reads a memorized file's extracted content — the complete text as
    /// FluxFeed memorization produced it. A file with no extracted content yet
    /// is memorized on demand first.
    /// </summary>
    /// <param name="filePath">Path of the memorized file.</param>
    /// <param name="ct">Cancellation token.</param>
    public Task<string> ReadDocumentTextAsync(string filePath, CancellationToken ct = default)
        => ReadDocumentTextAsync(filePath, 0, null, ct);

    /// <summary>
    /// Reads a window of a memorized file's extracted content.
    /// </summary>
    /// <param name="filePath">Path of the memorized file.</param>
    /// <param name="offset">
    /// Zero-based character offset into the extracted markdown (default 0).
    /// Lets a caller page through a document that exceeds the response cap;
    /// feed back the offset shown in the truncation marker to fetch the next
    /// window.
    /// </param>
    /// <param name="length">
    /// Maximum characters to return from <paramref name="offset"/>. Null uses
    /// the configured cap (never 'the whole rest of the document').
    /// </param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>
    /// The requested window of the extracted markdown, or an error string
    /// prefixed with "Error:" when the file could not be memorized. The text
    /// mirrors FluxFeed's stored extraction so a caller diffing two readings
    /// sees exactly what the pipeline produced.
    /// </returns>
    public async Task<string> ReadDocumentTextAsync(
        string filePath, int offset, int? length = null, CancellationToken ct = default)
    {
        if (offset < 0)
        {
            return $"Error: offset must be zero or positive (got {offset})";
        }

        // A null length does not match this pattern, so only an explicit zero or negative value is
        // rejected.
        if (length is <= 0)
        {
            return $"Error: length must be positive (got {length})";
        }

        var resolved = await ResolveDocumentMarkdownAsync(filePath, ct);
        if (resolved.Text is null)
        {
            return resolved.Error!;
        }
        var content = resolved.Text;
        // The path is normalized again here only to take the file name for messages.
        var normalizedPath = PathHelper.NormalizePath(filePath);

        var fileName = Path.GetFileName(normalizedPath);
        var totalChars = content.Length;

        // The offset > 0 guard lets offset 0 on an empty document fall through and return the
        // empty text rather than an error.
        if (offset > 0 && offset >= totalChars)
        {
            return $"Error: offset {offset:N0} is past the end of '{fileName}' ({totalChars:N0} characters)";
        }

        var cap = _options.DocumentReadMaxChars;
        // The window is the explicit length, else the cap, else the whole text when the cap is
        // zero or negative. The cap is then applied to an explicit length too, so length 6,000
        // with cap 4,000 reads 4,000 characters and still gets a marker.
        var window = length ?? (cap > 0 ? cap : totalChars);
        if (cap > 0 && window > cap)
        {
            window = cap;
        }

        var end = Math.Min(totalChars, offset + window);
        // When the whole document fits in the window it is returned unchanged, with no marker.
        if (offset == 0 && end == totalChars)
        {
            return content;
        }

        var slice = content[offset..end];
        // No truncation marker is added when the slice reaches the end of the text, or when the
        // caller's explicit length was fully delivered. With length null the lifted comparison is
        // false, so any short window gets a marker. Example: 10,000 characters, cap 4,000, offset
        // 0, no length gives characters 0–4,000 plus a marker pointing at offset=4000.
        return end >= totalChars || end - offset >= length
            ? slice
            : $"{slice}\n\n…(truncated, showing characters {offset:N0}–{end:N0} of {totalChars:N0}; "
              + $"call read_document again with offset={end} to continue — do not describe the part you have not read)";
    }

    /// <summary>
    /// Result of enumerating a document's sections.
    /// </summary>
    public sealed record DocumentSectionList(
        IReadOnlyList<DocumentSectionInfo> Sections,
        int TotalChars,
        string? Error);

    /// <summary>
    /// One markdown section: its ATX heading and the exact character range its
    /// body occupies, in the same coordinate space as
    /// <see cref="ReadDocumentTextAsync(string,int,int?,CancellationToken)"/>offsets.
    /// </summary>
    public sealed record DocumentSectionInfo(
        int Index,
        int Level,
        string Title,
        int Offset,
        int Length);

    /// <summary>
    /// Enumerates the markdown sections of a memorized file's extracted
    /// content, in document order.
    ///
    /// The whole point of this surface is the complement of read_document: a
    /// caller that already knows roughly where it needs to look (it ran
    /// search_knowledge, or it is following a cross-reference) pulls just that
    /// part instead of re-walking the document into its own context.
    ///
    /// Headings are ATX (#..######) and are only recognized OUTSIDE fenced code
    /// blocks — a '#' inside a fence is a comment or a line of source, and
    /// spending a section on it would mislabel the range.
    ///
    /// The body of a section runs to the next heading of ANY level, including
    /// its own sub-sections. Ranges are emitted in document order; text before
    /// the first heading belongs to no section.
    /// </summary>
    public async Task<DocumentSectionList> ListDocumentSectionsAsync(
        string filePath, CancellationToken ct = default)
    {
        var resolved = await ResolveDocumentMarkdownAsync(filePath, ct);
        if (resolved.Text is null)
        {
            return new DocumentSectionList(Array.Empty<DocumentSectionInfo>(), 0, resolved.Error);
        }
        var content = resolved.Text;

        return new DocumentSectionList(ScanSections(content), content.Length, null);
    }

    /// <summary>
    /// Reads exactly one section's body: from its heading to just before the
    /// next heading of any level.
    ///
    /// Implemented as a thin wrapper over the same ranges
    /// <see cref="ListDocumentSectionsAsync"/> reports rather than a second
    /// scan of its own, so the read can never disagree with the listing.
    /// </summary>
    /// <param name="filePath">Path of the memorized file.</param>
    /// <param name="sectionIndex">
    /// Zero-based section index, exactly as list_document_sections reports it.
    /// </param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>
    /// The section body, truncated at the configured read cap with a marker
    /// that names the overall document offset to continue from; an "Error:"
    /// string for a missing file or an out-of-range index.
    /// </returns>
    public async Task<string> ReadDocumentSectionAsync(
        string filePath, int sectionIndex, CancellationToken ct = default)
    {
        if (sectionIndex < 0)
        {
            return $"Error: sectionIndex must be zero or positive (got {sectionIndex})";
        }

        // The listing resolves the markdown once, and the windowed read below resolves it again.
        var listing = await ListDocumentSectionsAsync(filePath, ct);
        if (listing.Error is not null)
        {
            return listing.Error;
        }

        if (sectionIndex >= listing.Sections.Count)
        {
            // The file name here comes from the path as given, not the normalized one.
            return $"Error: sectionIndex {sectionIndex} is out of range — '{Path.GetFileName(filePath)}' has {listing.Sections.Count} section(s); call list_document_sections first";
        }

        var section = listing.Sections[sectionIndex];
        // Offsets are document-absolute, so a truncation marker inside a long section names a
        // document offset. Continuing from it reads past the section's end.
        return await ReadDocumentTextAsync(filePath, section.Offset, section.Length, ct);
    }

    /// <summary>
    /// Single forward pass that finds every ATX heading outside a fenced code
    /// block. Offsets are absolute into <paramref name="text"/>, so a section
    /// reader can hand them straight to ReadDocumentText without a second
    /// pass.
    ///
    /// Fence tracking: a fence opens and closes on a line whose trimmed start
    /// is ``` or ~~~. A '#' line inside a fence is inert text — counting it
    /// would invent a section out of a C# comment or a shell prompt. Only a
    /// line that starts with '#' in its first column can be a heading.
    /// </summary>
    internal static IReadOnlyList<DocumentSectionInfo> ScanSections(string text)
    {
        var raw = new List<(int Level, string Title, int Offset)>();
        var inFence = false;

        for (var i = 0; i < text.Length;)
        {
            var lineEnd = text.IndexOf('\n', i);
            var lineLen = (lineEnd < 0 ? text.Length : lineEnd) - i;
            // A final line with no '\n' runs to the end of the text. A trailing '\r' is dropped so
            // CRLF text parses like LF text.
            var line = text.AsSpan(i, lineLen).TrimEnd('\r');

            var trimmed = line.TrimStart();
            // Only one flag is kept, so any ``` or ~~~ line toggles it, indented or not, whichever
            // marker opened the fence.
            if (trimmed.StartsWith("```") || trimmed.StartsWith("~~~"))
            {
                // The fence marker itself is never treated as a heading line.
                inFence = !inFence;
            }
            else if (!inFence && line.Length > 0 && line[0] == '#')
            {
                // ATX: 1-6 '#' followed by a space or tab. A seventh '#' or a
                // '#' with no space is not a heading.
                var level = 0;
                // The count stops at six, so "####### x" leaves line[6] as '#' and fails the space
                // check below rather than becoming a level-7 heading.
                while (level < line.Length && level < 6 && line[level] == '#')
                {
                    level++;
                }

                // A bare "#" or "#word" is not a heading. "# " with nothing after it is a heading
                // with an empty title.
                if (level < line.Length && (line[level] == ' ' || line[level] == '\t'))
                {
                    // Closing '#' marks are stripped, so "## Setup ##" yields level 2 and the
                    // title "Setup".
                    var title = line[(level + 1)..].Trim().TrimEnd('#').Trim();
                    // The offset is the start of the heading line, so a section's range includes
                    // its own heading.
                    raw.Add((level, title.ToString(), i));
                }
            }

            // This advances past the '\n'. With no newline left the loop ends after this line.
            i = lineEnd < 0 ? text.Length : lineEnd + 1;
        }

        var sections = new List<DocumentSectionInfo>(raw.Count);
        for (var k = 0; k < raw.Count; k++)
        {
            var (level, title, offset) = raw[k];
            // Each section runs from its own heading line to the next heading of any level, and
            // the last runs to the end of the text. Text before the first heading belongs to none
            // of them. Example: "# A\nx\n## B\ny" gives A at offset 0 with length 6, and B at
            // offset 6 with length 6.
            var end = k + 1 < raw.Count ? raw[k + 1].Offset : text.Length;
            sections.Add(new DocumentSectionInfo(k, level, title, offset, end - offset));
        }
        return sections;
    }

    /// <summary>
    /// Lists memorized files: entries at stage Extracted or later, excluding
    /// entries that are being removed.
    /// </summary>
    public async Task<IReadOnlyList<VaultEntry>> ListMemorizedAsync(CancellationToken ct = default)
    {
        var entries = await _vault.ListAsync(ProcessingStage.Extracted, ct);
        return entries.Where(e => !IsRemovalResidue(e)).ToList();
    }

    /// <summary>
    /// Lists EVERY entry FluxFeed tracks in this workspace, whatever its
    /// pipeline stage and sync status — the inventory audit surface.
    ///
    /// ListMemorizedAsync above is not this: it filters to
    /// <see cref="ProcessingStage.Extracted"/> and up, so anything that stalled
    /// earlier or failed is invisible to it, even though FluxFeed is still
    /// tracking that file. Entries being removed are excluded here too.
    /// </summary>
    public async Task<IReadOnlyList<VaultEntry>> ListAllEntriesAsync(CancellationToken ct = default)
    {
        var entries = await _vault.ListAsync(stage: null, ct);
        return entries.Where(e => !IsRemovalResidue(e)).ToList();
    }

    /// <summary>
    /// Entries in the middle of removal (or whose removal was deferred), which
    /// must not surface through the service's read-side surfaces.
    /// </summary>
    private static bool IsRemovalResidue(VaultEntry entry) =>
        entry.SyncStatus is SyncStatus.Removing or SyncStatus.RemovalDeferred;

    /// <summary>
    /// Resolves <paramref name="normalizedPath"/> to the workspace record, or
    /// null when the path is unknown or only a removal-residue entry exists.
    /// </summary>
    private async Task<VaultEntry?> GetLiveEntryAsync(string normalizedPath, CancellationToken ct)
    {
        var entry = await _vault.GetAsync(normalizedPath, ct);
        // A removal-residue entry is reported as absent, the same as an unknown path.
        return entry is null || IsRemovalResidue(entry) ? null : entry;
    }

    /// <summary>
    /// Lists registered sources FluxFeed could not read.
    /// Delegates to <see cref="IVault.ListUnreadableAsync"/>.
    /// </summary>
    public async Task<IReadOnlyList<string>> ListUnreadableEntriesAsync(CancellationToken ct = default)
    {
        return await _vault.ListUnreadableAsync(ct);
    }

    /// <summary>
    /// Memorizes a URL file (.url or .webloc) by extracting and memorizing the web page content.
    /// </summary>
    private async Task<MemorizeResult> MemorizeUrlFileAsync(
        string normalizedPath,
        long fileSizeBytes,
        string? warning,
        CancellationToken ct)
    {
        // This relies on the caller reaching here only when isUrlFile was true, which requires the
        // service to be non-null.
        var urlResult = await _urlFileService!.ExtractContentAsync(normalizedPath, ct);

        if (!urlResult.Success || string.IsNullOrWhiteSpace(urlResult.ContentFilePath))
        {
            return new MemorizeResult
            {
                Success = false,
                FilePath = normalizedPath,
                FileSizeBytes = fileSizeBytes,
                Error = urlResult.Error ?? "Failed to extract URL content"
            };
        }

        // Unlike the local-file path, this does not wait for the pipeline or mark drift, and the
        // result carries no Stage.
        var entry = await _vault.MemorizeAsync(urlResult.ContentFilePath, ct);
        LogMemorizedUrl(_logger, normalizedPath, urlResult.SourceUrl, entry.FilepathHash);

        var titleInfo = string.IsNullOrWhiteSpace(urlResult.Title)
            ? string.Empty
            : " (" + urlResult.Title + ")";

        return new MemorizeResult
        {
            Success = true,
            FilePath = normalizedPath,
            EntryHash = entry.FilepathHash,
            FileSizeBytes = fileSizeBytes,
            Warning = warning,
            Message = $"Successfully memorized URL '{urlResult.SourceUrl}'{titleInfo} from '{Path.GetFileName(normalizedPath)}'"
        };
    }

    [LoggerMessage(Level = LogLevel.Warning, Message = "Large file detected: {FilePath} ({SizeBytes} bytes)")]
    private static partial void LogLargeFile(ILogger logger, string filePath, long sizeBytes);

    [LoggerMessage(Level = LogLevel.Information, Message = "Memorizing file: {FilePath}")]
    private static partial void LogMemorizing(ILogger logger, string filePath);

    [LoggerMessage(Level = LogLevel.Information, Message = "Memorized file: {FilePath} (hash: {Hash})")]
    private static partial void LogMemorized(ILogger logger, string filePath, string hash);

    [LoggerMessage(Level = LogLevel.Information, Message = "Memorized URL file: {FilePath} -> {Url} (hash: {Hash})")]
    private static partial void LogMemorizedUrl(ILogger logger, string filePath, string url, string hash);

    [LoggerMessage(Level = LogLevel.Error, Message = "Failed to memorize file: {FilePath}")]
    private static partial void LogMemorizeFailed(ILogger logger, string filePath, Exception exception);

    [LoggerMessage(Level = LogLevel.Information, Message = "Unmemorizing file: {FilePath}")]
    private static partial void LogUnmemorizing(ILogger logger, string filePath);

    [LoggerMessage(Level = LogLevel.Error, Message = "Failed to unmemorize file: {FilePath}")]
    private static partial void LogUnmemorizeFailed(ILogger logger, string filePath, Exception exception);

    [LoggerMessage(Level = LogLevel.Information, Message = "Unmemorizing {Count} files (batch)")]
    private static partial void LogUnmemorizingBatch(ILogger logger, int count);

    [LoggerMessage(Level = LogLevel.Error, Message = "Failed to unmemorize batch of {Count} files")]
    private static partial void LogUnmemorizeBatchFailed(ILogger logger, int count, Exception exception);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Path rejected (outside allowed base): {FilePath}")]
    private static partial void LogPathRejected(ILogger logger, string filePath);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Symlink rejected: {FilePath} -> {Target}")]
    private static partial void LogSymlinkRejected(ILogger logger, string filePath, string target);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Denylist rejected: {FilePath} ({Reason})")]
    private static partial void LogDenylistRejected(ILogger logger, string filePath, string reason);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Unsupported format rejected: {FilePath} (extension: {Extension})")]
    private static partial void LogUnsupportedFormat(ILogger logger, string filePath, string extension);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Failed to read extracted document content: {MdPath}")]
    private static partial void LogReadDocumentFailed(ILogger logger, string mdPath, Exception exception);
}
