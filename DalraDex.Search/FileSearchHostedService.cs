/*
 * Ties file-search indexing and two cron maintenance jobs to the host's lifetime. StartAsync logs
 * any provider fallback and launches indexing on the thread pool under an internal token. It then
 * registers the reindex and statistics handlers for each cron expression that is set and parses,
 * and starts the scheduler, all without waiting for the index pass. StopAsync unwinds in order: it
 * cancels the internal token, detaches failure logging, stops the scheduler, waits for the
 * indexing start task, then asks the search service to stop indexing.
 */
using Cronex;
using DalraDex.Search.Extensions;
using DalraDex.Search.Scheduling;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace DalraDex.Search;

/// <summary>
/// Starts indexing with the host and stops it with the host, and runs the file-search maintenance
/// schedules (<see cref="FileSearchSchedulingOptions"/>) on their own Cronex scheduler. Start returns
/// at once: the first index pass runs in the background.
/// </summary>
public sealed partial class FileSearchHostedService : IHostedService, IAsyncDisposable
{
    /// <summary>
    /// Registration keys in the scheduler; they also appear in the schedule log messages.
    /// </summary>
    private const string ReindexTriggerId = "file-search:reindex";
    private const string StatisticsTriggerId = "file-search:statistics";

    private readonly IFileSearchService _searchService;
    private readonly FileSearchProviderSelection _selection;
    private readonly FileSearchSchedulingOptions _scheduling;
    private readonly ReindexHandler _reindexHandler;
    private readonly IndexStatisticsHandler _statisticsHandler;
    private readonly ILogger<FileSearchHostedService> _logger;
    private readonly CronexScheduler _scheduler = new();
    /// <summary>
    /// Separate from the host's tokens, so the short-lived start token cannot cancel the long
    /// indexing start; only StopAsync cancels it.
    /// </summary>
    private readonly CancellationTokenSource _stopping = new();
    /// <summary>
    /// Begins completed, so StopAsync can await it even if StartAsync never ran.
    /// </summary>
    private Task _indexing = Task.CompletedTask;

    public FileSearchHostedService(
        IFileSearchService searchService,
        FileSearchProviderSelection selection,
        IOptions<FileSearchSchedulingOptions> scheduling,
        ReindexHandler reindexHandler,
        IndexStatisticsHandler statisticsHandler,
        ILogger<FileSearchHostedService> logger)
    {
        _searchService = searchService;
        _selection = selection;
        _scheduling = scheduling.Value;
        _reindexHandler = reindexHandler;
        _statisticsHandler = statisticsHandler;
        _logger = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        if (_selection.FallbackReason is { } reason)
        {
            LogFallback(reason);
        }

        // StartIndexingAsync catches every exception itself, so this task never faults and
        // StopAsync can await it safely.
        _indexing = Task.Run(StartIndexingAsync, CancellationToken.None);

        // A blank expression leaves that job unscheduled, and an unparsable one is logged and
        // skipped; neither stops startup.
        Schedule(ReindexTriggerId, _scheduling.ReindexExpression, _reindexHandler.HandleAsync);
        Schedule(StatisticsTriggerId, _scheduling.StatisticsExpression, _statisticsHandler.HandleAsync);
        // Subscribed before Start so a failure on the very first fire is logged.
        _scheduler.TriggerFailed += OnTriggerFailed;
        _scheduler.Start();
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // Cancelled first so an indexing start still in progress can wind down while the scheduler
        // stops.
        await _stopping.CancelAsync();
        _scheduler.TriggerFailed -= OnTriggerFailed;
        try
        {
            // The host's token bounds the wait; a cancellation is swallowed only when that token
            // caused it.
            await _scheduler.StopAsync(cancellationToken);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // A handler still running at the shutdown deadline finishes on its own.
        }

        // Waits for the background start to settle before stopping, so the stop request cannot run
        // ahead of the start.
        await _indexing;
        await _searchService.StopIndexingAsync(cancellationToken);
    }

    public async ValueTask DisposeAsync()
    {
        // Disposal does not stop indexing; that is left to StopAsync.
        await _scheduler.DisposeAsync();
        _stopping.Dispose();
    }

    private async Task StartIndexingAsync()
    {
        try
        {
            // A cancellation after StopAsync is expected and silent; any other error is logged at
            // Error and not rethrown.
            await _searchService.StartIndexingAsync(_stopping.Token);
        }
        catch (OperationCanceledException) when (_stopping.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            LogIndexingStartFailed(ex);
        }
    }

    private void Schedule(string triggerId, string? expression, Func<TriggerContext, CancellationToken, Task> handler)
    {
        if (string.IsNullOrWhiteSpace(expression))
        {
            return;
        }

        try
        {
            // Only a FormatException from registration is treated as a bad cron expression; other
            // exceptions propagate out of StartAsync.
            _scheduler.Register(triggerId, expression, handler, startFrom: null);
            LogScheduled(triggerId, expression);
        }
        catch (FormatException ex)
        {
            LogScheduleInvalid(triggerId, expression, ex.Message);
        }
    }

    /// <summary>
    /// Logs a handler's exception under its trigger id; the scheduler keeps running.
    /// </summary>
    private void OnTriggerFailed(TriggerContext context, Exception ex) => LogTriggerFailed(context.TriggerId, ex);

    [LoggerMessage(Level = LogLevel.Information, Message = "File search runs on the standard engine: {Reason}")]
    private partial void LogFallback(string reason);

    [LoggerMessage(Level = LogLevel.Error, Message = "File search indexing failed to start")]
    private partial void LogIndexingStartFailed(Exception ex);

    [LoggerMessage(Level = LogLevel.Information, Message = "File search schedule {TriggerId} registered (cron={Expression})")]
    private partial void LogScheduled(string triggerId, string expression);

    [LoggerMessage(Level = LogLevel.Warning, Message = "File search schedule {TriggerId} not registered: invalid cron '{Expression}': {Error}")]
    private partial void LogScheduleInvalid(string triggerId, string expression, string error);

    [LoggerMessage(Level = LogLevel.Error, Message = "File search schedule {TriggerId} failed")]
    private partial void LogTriggerFailed(string triggerId, Exception ex);
}
