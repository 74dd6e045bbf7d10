/*
 * Ensures the keyword search schema exists at host startup by passing startup to the SQLite
 * keyword search service; shutdown does no work.
 */
using FluxIndex.Core.Application.Services.KeywordSearch;
using FluxIndex.Storage.SQLite.KeywordSearch;
using Microsoft.Extensions.Hosting;

namespace DalraDex.Rag.Services;

internal sealed class KeywordSearchSchemaInitializer : IHostedService
{
    private readonly SQLiteKeywordSearchService _keywordSearchService;

    public KeywordSearchSchemaInitializer(SQLiteKeywordSearchService keywordSearchService)
    {
        _keywordSearchService = keywordSearchService;
    }

    /// <summary>
    /// The host awaits this task, so a schema failure surfaces during startup.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken)
        => _keywordSearchService.EnsureSchemaAsync(cancellationToken);

    public Task StopAsync(CancellationToken cancellationToken)
        => Task.CompletedTask;
}
