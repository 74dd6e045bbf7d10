// A small replacement of the FluxFeed package, which no registry here serves: only the members Filer calls.
using FluxFeed.Interfaces;
using FluxFeed.Services;
using FluxIndex.Storage.SQLite;
using FluxIndex.Storage.SQLite.KeywordSearch;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace FluxFeed.Extensions;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers <see cref="IVault"/> over FileFlux (readers, chunking) and the FluxIndex SQLite store.
    /// Vectors come from the <c>IEmbeddingService</c> registered in the container; without one the
    /// vault indexes keyword rows only.
    /// </summary>
    public static IServiceCollection AddFileVaultWithFluxIndex(this IServiceCollection services, Action<VaultOptions> configure)
    {
        services.Configure(configure);
        FileFlux.ServiceCollectionExtensions.AddFileFlux(services);
        SQLiteKeywordSearchServiceCollectionExtensions.AddSQLiteKeywordSearch(services);
        services.TryAddSingleton<SQLiteVectorStore>();
        services.TryAddSingleton<IVault, FileVault>();
        return services;
    }
}
