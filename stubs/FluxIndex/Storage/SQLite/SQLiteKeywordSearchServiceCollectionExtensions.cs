// A small replacement of the FluxIndex package, which no registry here serves: only the members Filer calls.
using FluxIndex.Core.Application.Interfaces;
using FluxIndex.Storage.SQLite.KeywordSearch;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace FluxIndex.Storage.SQLite;

public static class SQLiteKeywordSearchServiceCollectionExtensions
{
    /// <summary>Registers the FTS5 keyword leg over the store registered by AddSQLiteVecVectorStore.</summary>
    public static IServiceCollection AddSQLiteKeywordSearch(this IServiceCollection services)
    {
        services.TryAddSingleton<SQLiteStore>();
        services.TryAddSingleton(sp => new SQLiteKeywordSearchService(sp.GetRequiredService<SQLiteStore>()));
        services.TryAddSingleton<IKeywordSearchService>(sp => sp.GetRequiredService<SQLiteKeywordSearchService>());
        return services;
    }
}
