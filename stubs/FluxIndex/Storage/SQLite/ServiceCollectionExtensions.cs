// A small replacement of the FluxIndex package, which no registry here serves: only the members Filer calls.
using FluxIndex.Core.Application.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace FluxIndex.Storage.SQLite;

public static class ServiceCollectionExtensions
{
    /// <summary>Registers the SQLite store and its vector leg (<see cref="IVectorStore"/>, <see cref="IVectorStoreManager"/>).</summary>
    public static IServiceCollection AddSQLiteVecVectorStore(this IServiceCollection services, Action<SQLiteVectorStoreOptions> configure)
    {
        services.Configure(configure);
        services.TryAddSingleton<SQLiteStore>();
        services.TryAddSingleton<SQLiteVectorStore>();
        services.TryAddSingleton<IVectorStore>(sp => sp.GetRequiredService<SQLiteVectorStore>());
        services.TryAddSingleton<IVectorStoreManager>(sp => sp.GetRequiredService<SQLiteVectorStore>());
        return services;
    }
}
