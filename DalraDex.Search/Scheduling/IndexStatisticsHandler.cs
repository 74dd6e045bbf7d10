/*
 * On each scheduled fire, reads the search service's current indexing statistics and writes them
 * as one information-level log entry; nothing is kept between fires.
 */
using Cronex;
using Cronex.Hosting;
using Microsoft.Extensions.Logging;

namespace DalraDex.Search.Scheduling;

/// <summary>
/// Periodic statistics log. Reads the index snapshot each fire.
/// </summary>
public sealed partial class IndexStatisticsHandler : ICronexHandler
{
    private readonly IFileSearchService _searchService;
    private readonly ILogger<IndexStatisticsHandler> _logger;

    /// <summary>Initializes a new instance of the <see cref="IndexStatisticsHandler"/> class.</summary>
    public IndexStatisticsHandler(
        IFileSearchService searchService,
        ILogger<IndexStatisticsHandler> logger)
    {
        _searchService = searchService;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task HandleAsync(TriggerContext context, CancellationToken cancellationToken)
    {
        // A fresh snapshot is read on every fire rather than cached, so each log line shows the
        // index as it stands at that moment.
        Models.IndexingStatistics stats =
            await _searchService.GetStatisticsAsync(cancellationToken);
        LogStatistics(stats.TotalIndexedFiles, stats.IsIndexing, stats.IsMonitoring, stats.EngineType);
    }

    /// <summary>
    /// The logging source generator writes the body of this partial method, which is why the class
    /// must stay partial.
    /// </summary>
    [LoggerMessage(
        Level = LogLevel.Information,
        Message = "Index statistics: totalFiles={TotalFiles}, indexing={IsIndexing}, monitoring={IsMonitoring}, engine={EngineType}")]
    private partial void LogStatistics(long totalFiles, bool isIndexing, bool isMonitoring, string engineType);
}
