using Cronex;
using Cronex.Hosting;
using Microsoft.Extensions.Logging;

namespace DalraDex.Search.Scheduling;

/// <summary>
/// Scheduled full index pass. Stop+Start rebuilds the index from the configured roots.
/// HandleAsync returns after dispatching the pass without awaiting its completion;
/// completion is observed by a background monitor task that logs the outcome.
/// </summary>
public sealed partial class ReindexHandler : ICronexHandler
{
    private readonly IFileSearchService _searchService;
    private readonly ILogger<ReindexHandler> _logger;

    /// <summary>Initializes a new instance of the <see cref="ReindexHandler"/> class.</summary>
    public ReindexHandler(
        IFileSearchService searchService,
        ILogger<ReindexHandler> logger)
    {
        _searchService = searchService;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task HandleAsync(TriggerContext context, CancellationToken cancellationToken)
    {
        LogReindexStarted(context.TriggerId, context.FireCount);

        // Stop has to finish before Start, so that the new pass rebuilds from the configured
        // roots.
        await _searchService.StopIndexingAsync(cancellationToken);
        await _searchService.StartIndexingAsync(cancellationToken);

        // Read right after Start returns, without waiting for the pass. The count is logged as the
        // prior file count.
        Models.IndexingStatistics stats =
            await _searchService.GetStatisticsAsync(cancellationToken);
        LogReindexDispatched(stats.TotalIndexedFiles, stats.IsMonitoring);

        // Deliberately not awaited, so the trigger fire returns as soon as the pass is dispatched.
        // The task is dropped, but MonitorCompletionAsync catches every exception, so nothing
        // escapes unobserved. It shares the fire's token, so cancelling that token also ends the
        // monitoring.
        MonitorCompletionAsync(cancellationToken);
    }

    /// <summary>
    /// Polls until the pass settles (or the host shuts down) and logs the outcome —
    /// observability only; never awaited by the fire path.
    /// </summary>
    private async Task MonitorCompletionAsync(CancellationToken ct)
    {
        try
        {
            // If indexing has already stopped by the first check, the loop never runs and
            // "pass_complete" is logged at once.
            while (!ct.IsCancellationRequested && _searchService.IsIndexing)
            {
                try
                {
                    await Task.Delay(2_000, ct);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation during the wait ends the loop and is reported through the
                    // status, not as an error.
                    break;
                }
            }

            LogReindexEnded(ct.IsCancellationRequested ? "time_limit_cancelled" : "pass_complete");
        }
        catch (Exception ex)
        {
            LogReindexMonitorError(ex);
        }
    }

    [LoggerMessage(
        Level = LogLevel.Information,
        Message = "Scheduled re-index started (trigger={TriggerId}, fireCount={FireCount})")]
    private partial void LogReindexStarted(string triggerId, int fireCount);

    [LoggerMessage(
        Level = LogLevel.Information,
        Message = "Scheduled re-index dispatched (priorFileCount={PriorFileCount}, monitoring={IsMonitoring})")]
    private partial void LogReindexDispatched(long priorFileCount, bool isMonitoring);

    [LoggerMessage(
        Level = LogLevel.Information,
        Message = "Scheduled re-index ended: status={Status}")]
    private partial void LogReindexEnded(string status);

    [LoggerMessage(
        Level = LogLevel.Warning,
        Message = "Error in scheduled re-index monitor")]
    private partial void LogReindexMonitorError(Exception ex);
}
