/*
 * Exposes the knowledge-base MCP tools by opening a fresh DI scope per call, resolving the vault,
 * sync or search service from it, and copying the service's result into the tool's own result
 * type. File-memorizing paths pass through the lexical ToolPathRefusal guard before any service is
 * resolved, while unmemorize only rejects blank input and the web-page tool hands its URL straight
 * to the vault service. A successful file memorize raises the onFileMemorized plugin hook, and a
 * successful unmemorize invalidates the search cache inside the same scope.
 */
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DalraDex.Mcp.Sessions;
using DalraDex.Rag.Services;
using FluxFeed.Domain.Enums;
using Microsoft.Extensions.DependencyInjection;
using ModelContextProtocol.Server;

namespace DalraDex.Mcp.Tools;

/// <summary>
/// MCP tools for knowledge base management: memorize, unmemorize, list, sync check, and stats.
/// </summary>
[McpServerToolType]
public sealed class VaultManagementTools
{
    /// <summary>
    /// The only state kept; scoped services such as FilerVaultService are resolved per tool call so
    /// none outlive the request that created them.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;

    public VaultManagementTools(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
    }

    /// <summary>
    /// A refused path returns before a scope is created, so no vault service is touched; otherwise
    /// every field of the service result is copied across, with the refusal text going into Error
    /// rather than Message.
    /// </summary>
    [McpServerTool(Name = "memorize_file")]
    [Description("Memorize a file into the RAG knowledge base. Extracts content, chunks, embeds, and indexes the file for later semantic search.")]
    public async Task<MemorizeFileResult> MemorizeFile(
        [Description("Absolute path to the file to memorize")]
        string filePath,
        CancellationToken cancellationToken = default)
    {
        // Lexical guard (authoritative): refuses EC sensitive-deny + workspace confinement.
        if (ToolPathRefusal.For(filePath) is { } refusal)
        {
            return new MemorizeFileResult { Success = false, FilePath = filePath, Error = refusal };
        }

        // Disposed when the method returns, after the hook below has been raised from this same
        // provider.
        using var scope = _scopeFactory.CreateScope();
        var memorizeFile = scope.ServiceProvider.GetRequiredService<FilerVaultService>();
        var result = await memorizeFile.MemorizeFileAsync(filePath, cancellationToken);

        // A resource actually entered the knowledge base; this is the event the host-plugin
        // onFileMemorized triggers describe — rules that audit what was
        // indexed or extract from new material. Raised only on success and best-effort: a failed
        // notifier must never fail the memorize the caller asked for.
        if (result.Success)
        {
            RaiseFileMemorized(scope.ServiceProvider, filePath);
        }

        return new MemorizeFileResult
        {
            Success = result.Success,
            FilePath = result.FilePath,
            EntryHash = result.EntryHash,
            FileSizeBytes = result.FileSizeBytes,
            Message = result.Message,
            Warning = result.Warning,
            Error = result.Error,
            Stage = result.Stage,
            Code = result.Code
        };
    }

    /// <summary>
    /// The notifier is optional: GetService returns null when none is registered and the memorize
    /// result is left untouched. The returned task is not awaited and CancellationToken.None is
    /// passed, so the tool neither waits on the hook nor lets the caller's cancellation reach it.
    /// </summary>
    private static void RaiseFileMemorized(IServiceProvider services, string filePath)
    {
        var notifier = services.GetService<IPluginHookNotifier>();
        if (notifier is null)
        {
            return;
        }

        notifier.RaiseAsync(
            "onFileMemorized",
            PluginHookPayloads.FileMemorized(filePath),
            null,
            CancellationToken.None);
    }

    /// <summary>
    /// Unlike the memorize tools this does not run ToolPathRefusal.For; only null, empty or
    /// whitespace paths are turned away, with the Blank text placed in Message and Success false.
    /// </summary>
    [McpServerTool(Name = "unmemorize_file")]
    [Description("Remove a file from the RAG knowledge base. Deletes all indexed chunks and metadata for the file.")]
    public async Task<UnmemorizeFileResult> UnmemorizeFile(
        [Description("Absolute path to the file to remove from knowledge base")]
        string filePath,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return new UnmemorizeFileResult { Success = false, FilePath = filePath, Message = ToolPathRefusal.Blank };
        }

        using var scope = _scopeFactory.CreateScope();
        var memorizeFile = scope.ServiceProvider.GetRequiredService<FilerVaultService>();
        var success = await memorizeFile.UnmemorizeFileAsync(filePath, cancellationToken);

        // The removed file's chunks must not surface later. Invalidate in this same scope so
        // the pool the search service holds is the pool that loses the file.
        if (success)
        {
            // GetService with the null-conditional means a scope without a search service simply
            // skips invalidation instead of failing the removal.
            scope.ServiceProvider.GetService<FilerSearchService>()?.InvalidateCache();
        }

        return new UnmemorizeFileResult
        {
            Success = success,
            FilePath = filePath,
            Message = success
                ? $"Successfully removed '{Path.GetFileName(filePath)}' from knowledge base"
                : $"Failed to remove '{Path.GetFileName(filePath)}'"
        };
    }

    /// <summary>
    /// Success is always true once the listing returns; Count is taken from the entries, which
    /// matches the length of Files since each entry maps to one item.
    /// </summary>
    [McpServerTool(Name = "list_memorized")]
    [Description("List all files tracked in the knowledge base with their processing stage and sync status.")]
    public async Task<ListMemorizedResult> ListMemorized(
        CancellationToken cancellationToken = default)
    {
        using var scope = _scopeFactory.CreateScope();
        var memorizeFile = scope.ServiceProvider.GetRequiredService<FilerVaultService>();
        var entries = await memorizeFile.ListAllEntriesAsync(cancellationToken);

        var files = entries.Select(e => new MemorizedFileInfo
        {
            SourcePath = e.SourcePath,
            FileName = Path.GetFileName(e.SourcePath),
            ChunkCount = e.ChunkCount,
            Stage = e.Stage.ToString(),
            SyncStatus = e.SyncStatus.ToString(),
            EmbeddedDimension = e.EmbeddedDimension,
            // Classify only a failure. Every other stage has no failure to name.
            Code = e.Stage == ProcessingStage.Error
                ? MemorizeFailureCodes.For(null, e.LastError)
                : null
        }).ToList();

        return new ListMemorizedResult
        {
            Success = true,
            Count = entries.Count,
            Files = files
        };
    }

    /// <summary>
    /// Any exception from CheckAllAsync propagates to the caller; a returned result therefore
    /// always reports Success true.
    /// </summary>
    [McpServerTool(Name = "sync_check")]
    [Description("Check all memorized files for changes since last memorize. Returns entries that have been modified or deleted on disk.")]
    public async Task<SyncCheckListResult> SyncCheck(
        CancellationToken cancellationToken = default)
    {
        using var scope = _scopeFactory.CreateScope();
        var syncCheck = scope.ServiceProvider.GetRequiredService<SyncCheckService>();
        var results = await syncCheck.CheckAllAsync(cancellationToken);

        return new SyncCheckListResult
        {
            Success = true,
            Results = results.ToList()
        };
    }

    [McpServerTool(Name = "get_vault_stats")]
    [Description("Get aggregate statistics about the knowledge base: file count, total chunks, vector storage size, and embedding dimension.")]
    public async Task<VaultStatsResult> GetVaultStats(
        CancellationToken cancellationToken = default)
    {
        using var scope = _scopeFactory.CreateScope();
        var memorizeFile = scope.ServiceProvider.GetRequiredService<FilerVaultService>();
        var entries = await memorizeFile.ListAllEntriesAsync(cancellationToken);

        // Corruption is silent: a row that fails to decode would otherwise vanish from every
        // tool, including the files count above, with no signal. Counted here so the gap
        // between "files found" and "files tracked" has a number on it.
        var unreadable = await memorizeFile.ListUnreadableEntriesAsync(cancellationToken);

        return new VaultStatsResult
        {
            Success = true,
            FileCount = entries.Count,
            TotalChunks = entries.Sum(e => e.ChunkCount),
            VectorSizeBytes = entries.Sum(e => (long)e.ChunkCount * (e.EmbeddedDimension ?? 0) * sizeof(float)),
            Dimension = entries.Count > 0 ? entries[0].EmbeddedDimension ?? 0 : 0,
            UnreadableCount = unreadable.Count
        };
    }

    [McpServerTool(Name = "memorize_files")]
    [Description("Memorize multiple files into the knowledge base in a single batch. Processes up to 100 files, extracting content, chunking, embedding, and indexing each.")]
    public async Task<MemorizeFilesResult> MemorizeFiles(
        [Description("Array of absolute file paths to memorize")]
        string[] filePaths,
        CancellationToken cancellationToken = default)
    {
        // Checked before a scope is created, so 101 paths are rejected outright with no file
        // processed, while an empty array falls through and returns Success true with all counts
        // at 0.
        if (filePaths.Length > 100)
        {
            return new MemorizeFilesResult
            {
                Success = false,
                Error = $"Batch size {filePaths.Length} exceeds maximum of {100} files."
            };
        }

        using var scope = _scopeFactory.CreateScope();
        var memorizeFile = scope.ServiceProvider.GetRequiredService<FilerVaultService>();

        var items = new List<MemorizeFilesItem>(filePaths.Length);
        var successCount = 0;
        var failedCount = 0;

        foreach (var filePath in filePaths)
        {
            // Cancellation is observed between files: files already memorized stay indexed, but
            // the exception replaces the batch result, so their rows are not returned.
            cancellationToken.ThrowIfCancellationRequested();

            // Lexical guard per path, ahead of the memorizer: a refused path joins the actioned
            // tally as a failure row, never throws the whole batch.
            if (ToolPathRefusal.For(filePath) is { } refusal)
            {
                items.Add(new MemorizeFilesItem
                {
                    FilePath = filePath,
                    Success = false,
                    Error = refusal
                });
                // Each path increments exactly one of the two counters, which keeps SuccessCount
                // plus FailedCount equal to TotalCount.
                failedCount++;
                continue;
            }

            var result = await memorizeFile.MemorizeFileAsync(filePath, cancellationToken);

            items.Add(new MemorizeFilesItem
            {
                FilePath = filePath,
                Success = result.Success,
                EntryHash = result.EntryHash,
                FileSizeBytes = result.FileSizeBytes,
                Error = result.Error,
                Code = result.Code
            });

            if (result.Success)
            {
                successCount++;
                // Raised per successful file, in the order processed, through the same best-effort
                // helper as the single-file tool.
                RaiseFileMemorized(scope.ServiceProvider, filePath);
            }
            else
            {
                failedCount++;
            }
        }

        // Success describes the batch having run, not its files: it stays true even when every
        // item failed, and callers read per-file outcomes from Items and the counts.
        return new MemorizeFilesResult
        {
            Success = true,
            TotalCount = filePaths.Length,
            SuccessCount = successCount,
            FailedCount = failedCount,
            Items = items
        };
    }

    /// <summary>
    /// No lexical path guard or plugin hook applies here; the URL goes unchanged to
    /// MemorizeWebPageAsync, and unlike MemorizeFile the result carries no Warning, Stage or Code.
    /// </summary>
    [McpServerTool(Name = "memorize_web_page")]
    [Description("Memorize a web page directly by URL into the RAG knowledge base. Fetches the page content, converts to Markdown, and indexes it for later semantic search.")]
    public async Task<MemorizeWebPageResult> MemorizeWebPage(
        [Description("URL of the web page to memorize (must start with http:// or https://)")]
        string url,
        CancellationToken cancellationToken = default)
    {
        using var scope = _scopeFactory.CreateScope();
        var memorizeFile = scope.ServiceProvider.GetRequiredService<FilerVaultService>();
        var result = await memorizeFile.MemorizeWebPageAsync(url, cancellationToken);

        return new MemorizeWebPageResult
        {
            Success = result.Success,
            SourceUrl = url,
            EntryHash = result.EntryHash,
            FileSizeBytes = result.FileSizeBytes,
            Message = result.Message,
            Error = result.Error
        };
    }
}
