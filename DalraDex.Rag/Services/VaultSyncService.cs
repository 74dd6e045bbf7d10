/*
 * Turns file-system change events from a watched vault folder into memorize and unmemorize calls
 * on FilerVaultService. HandleFileChangesAsync drops changes that match the exclude globs, then
 * HandleSingleChangeAsync picks an action from the change type and from whether the file is
 * already memorized. Memorize requests pass through a per-path debounce: _debounceTokens holds one
 * token source per path, and a newer request for the same path cancels the waiting one. Each vault
 * call runs in its own DI scope, and memorize or unmemorize failures are logged rather than
 * thrown.
 */
using DesktopHost.Files;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileSystemGlobbing;
using Microsoft.Extensions.Logging;

namespace DalraDex.Rag.Services;

public sealed partial class VaultSyncService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<VaultSyncService> _logger;
    private readonly SupportedFormats _supportedFormats;
    private static readonly TimeSpan DebounceDelay = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Counts only changes that were actually handled, one after another, so it caps work per call
    /// rather than concurrency. For example, with 70 changes and none excluded, the first 50 are
    /// handled, the loop stops and the warning reports 50 of 70.
    /// </summary>
    private const int MaxConcurrentBatch = 50;

    /// <summary>
    /// Keyed by the full change path; an entry leaves the map when its delay elapses or a newer
    /// request for that path replaces it.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, System.Threading.CancellationTokenSource> _debounceTokens = new();

    public VaultSyncService(IServiceScopeFactory scopeFactory, ILogger<VaultSyncService> logger, SupportedFormats supportedFormats)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
        _supportedFormats = supportedFormats;
    }

    public async Task HandleFileChangesAsync(string folderRoot, List<VaultFileChange> changes, VaultSyncOptions options, CancellationToken ct = default)
    {
        var processed = 0;
        var totalChanges = changes.Count;
        foreach (var change in changes)
        {
            // Checked before the exclude test, so once the cap is reached every remaining change
            // is skipped, excluded or not.
            if (processed >= MaxConcurrentBatch)
            {
                break;
            }

            // Exclude globs are matched against the path relative to the folder root, not the
            // absolute path.
            var relativePath = Path.GetRelativePath(folderRoot, change.Path);
            if (IsExcluded(relativePath, options.Exclude))
            {
                continue;
            }

            // The debounce delay is awaited inside this call, so each memorize action holds the
            // loop for about three seconds; only a concurrent call for the same path can cancel it
            // early.
            await HandleSingleChangeAsync(change, options, ct);
            processed++;
        }

        if (processed >= MaxConcurrentBatch && totalChanges > MaxConcurrentBatch)
        {
            LogBatchLimitExceeded(folderRoot, MaxConcurrentBatch, totalChanges);
        }
    }

    private async Task HandleSingleChangeAsync(VaultFileChange change, VaultSyncOptions options, CancellationToken ct)
    {
        // A change type other than these four strings matches no case and is ignored.
        switch (change.ChangeType)
        {
            case "Changed":
                // A file already in the vault is re-memorized even when AutoMemorize is off or its
                // format is unsupported.
                if (await IsMemorizedAsync(change.Path, ct))
                {
                    LogReMemorize(change.Path);
                    await DebouncedMemorizeAsync(change.Path, ct);
                }
                else if (options.AutoMemorize && IsSupportedFormat(change.Path))
                {
                    LogAutoMemorize(change.Path);
                    await DebouncedMemorizeAsync(change.Path, ct);
                }
                break;

            case "Created":
                if (options.AutoMemorize && IsSupportedFormat(change.Path))
                {
                    LogAutoMemorize(change.Path);
                    await DebouncedMemorizeAsync(change.Path, ct);
                }
                break;

            case "Deleted":
                if (await IsMemorizedAsync(change.Path, ct))
                {
                    LogUnmemorize(change.Path);
                    await UnmemorizeAsync(change.Path, ct);
                }
                break;

            // Only change.Path is examined, and nothing is unmemorized in this branch.
            case "Renamed":
                if (options.AutoMemorize && IsSupportedFormat(change.Path))
                {
                    LogAutoMemorize(change.Path);
                    await DebouncedMemorizeAsync(change.Path, ct);
                }
                break;
        }
    }

    private async Task DebouncedMemorizeAsync(string filePath, CancellationToken ct)
    {
        // Cancel any existing debounce for this file
        if (_debounceTokens.TryRemove(filePath, out var existingCts))
        {
            // Cancelling makes the earlier call's Task.Delay throw, which ends in its
            // OperationCanceledException handler without memorizing.
            existingCts.Cancel();
            existingCts.Dispose();
        }

        // Linked to the caller's token, so cancelling the batch also ends the wait.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _debounceTokens[filePath] = cts;

        try
        {
            await Task.Delay(DebounceDelay, cts.Token);

            // The delay elapsed without a newer event, so this token is done
            _debounceTokens.TryRemove(filePath, out _);

            using var scope = _scopeFactory.CreateScope();
            var vaultService = scope.ServiceProvider.GetRequiredService<FilerVaultService>();
            // Uses ct rather than cts.Token, so after the delay has passed, a newer event for this
            // path no longer cancels the memorize in progress.
            await vaultService.MemorizeFileAsync(filePath, ct);
        }
        catch (OperationCanceledException)
        {
            // Debounced — expected when a new event arrives within the window
        }
        catch (Exception ex)
        {
            LogMemorizeFailed(filePath, ex);
        }
        finally
        {
            cts.Dispose();
        }
    }

    private async Task UnmemorizeAsync(string filePath, CancellationToken ct)
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var vaultService = scope.ServiceProvider.GetRequiredService<FilerVaultService>();
            await vaultService.UnmemorizeFileAsync(filePath, ct);
        }
        catch (Exception ex)
        {
            LogUnmemorizeFailed(filePath, ex);
        }
    }

    private async Task<bool> IsMemorizedAsync(string filePath, CancellationToken ct)
    {
        using var scope = _scopeFactory.CreateScope();
        var vaultService = scope.ServiceProvider.GetRequiredService<FilerVaultService>();
        var info = await vaultService.GetFileInfoAsync(filePath, ct);
        // A file counts as memorized when the vault returns info for it; exceptions here are not
        // caught and reach HandleFileChangesAsync.
        return info is not null;
    }

    private static bool IsExcluded(string relativePath, List<string> excludePatterns)
    {
        if (excludePatterns.Count == 0)
        {
            return false;
        }

        var matcher = new Matcher();
        foreach (var pattern in excludePatterns)
        {
            matcher.AddInclude(pattern);
        }

        var normalized = relativePath.Replace('\\', '/');
        return matcher.Match(normalized).HasMatches;
    }

    private bool IsSupportedFormat(string filePath) => _supportedFormats.IsSupported(filePath);

    [LoggerMessage(Level = LogLevel.Debug, Message = "VaultSync: re-memorizing changed file — {FilePath}")]
    private partial void LogReMemorize(string filePath);

    [LoggerMessage(Level = LogLevel.Debug, Message = "VaultSync: auto-memorizing file — {FilePath}")]
    private partial void LogAutoMemorize(string filePath);

    [LoggerMessage(Level = LogLevel.Debug, Message = "VaultSync: unmemorizing deleted file — {FilePath}")]
    private partial void LogUnmemorize(string filePath);

    [LoggerMessage(Level = LogLevel.Warning, Message = "VaultSync: memorize failed for {FilePath}")]
    private partial void LogMemorizeFailed(string filePath, Exception ex);

    [LoggerMessage(Level = LogLevel.Warning, Message = "VaultSync: unmemorize failed for {FilePath}")]
    private partial void LogUnmemorizeFailed(string filePath, Exception ex);

    [LoggerMessage(Level = LogLevel.Warning, Message = "VaultSync: batch limit reached — processed {Processed} of {Total} changes in {FolderRoot}. Remaining changes will be picked up on next file-system event.")]
    private partial void LogBatchLimitExceeded(string folderRoot, int processed, int total);
}
