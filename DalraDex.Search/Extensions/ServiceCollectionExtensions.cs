using FastFind;
using FastFind.Interfaces;
using DalraDex.Search;
using DalraDex.Search.Implementations;
using DalraDex.Search.Scheduling;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;

namespace DalraDex.Search.Extensions;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers the file search services. Binds <see cref="FileSearchOptions"/> from the
    /// configuration's <c>FileSearch</c> section. Default indexing roots to the user-home
    /// drive; replace by registering your own <see cref="IIndexRootProvider"/> *before*
    /// this call (TryAdd inside makes the registration here a no-op when one is present).
    ///
    /// Selects between <see cref="FastFindSearchService"/> and
    /// <see cref="StandardFileSearchService"/> at registration time via
    /// <see cref="FileSearchProviderSelection"/>: the FastFind path is used on Windows,
    /// Linux and macOS when FastFind reports <c>IsSupported == true</c>; on every other
    /// platform — or whenever FastFind reports <c>IsSupported == false</c> — we fall back
    /// to the worker-thread walk.
    /// </summary>
    /// <param name="services">The service collection.</param>
    /// <param name="configuration">Configuration scoped or rooted such that
    /// <c>configuration.GetSection("FileSearch")</c> resolves the file-search options.</param>
    public static IServiceCollection AddFilerSearch(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        // Keys missing from the FileSearch section leave the option defaults in place.
        services.Configure<FileSearchOptions>(o => configuration.GetSection("FileSearch").Bind(o));
        services.TryAddSingleton<IIndexRootProvider, UserHomeIndexRootProvider>();

        // Decided once, at registration. The platform check runs here, not when the service is
        // resolved.
        var selection = SelectProvider();
        // Added even when an IFileSearchService was registered earlier and the TryAdd below keeps
        // that one.
        services.AddSingleton(selection);

        if (selection.FastFind)
        {
            // ISearchEngine is registered only on the FastFind path. It is built on first
            // resolution with the container's logger factory.
            services.TryAddSingleton<ISearchEngine>(sp =>
                FastFinder.CreateSearchEngine(sp.GetRequiredService<ILoggerFactory>()));
            services.TryAddSingleton<IFileSearchService, FastFindSearchService>();
        }
        else
        {
            services.TryAddSingleton<IFileSearchService, StandardFileSearchService>();
        }

        services.Configure<FileSearchSchedulingOptions>(o =>
            configuration.GetSection(FileSearchSchedulingOptions.SectionName).Bind(o));
        services.TryAddSingleton<ReindexHandler>();
        services.TryAddSingleton<IndexStatisticsHandler>();
        services.AddHostedService<FileSearchHostedService>();
        return services;
    }

    /// <summary>
    /// Queries FastFind's platform support. Any failure path returns the fallback
    /// implementation so callers never need to handle the "FastFind couldn't start"
    /// branch at runtime.
    /// </summary>
    private static FileSearchProviderSelection SelectProvider()
    {
        try
        {
            var platform = FastFinder.GetCurrentPlatform();
            var validation = FastFinder.ValidateSystem();
            // Both must hold: FastFind's own validation and one of the three listed platforms.
            var supported = validation.IsSupported
                && platform is FastFind.Interfaces.PlatformType.Windows
                              or FastFind.Interfaces.PlatformType.Linux
                              or FastFind.Interfaces.PlatformType.macOS;
            // The reason names the platform and the flag, e.g. "FastFind reports unsupported on
            // Linux (IsSupported=False)".
            return supported
                ? new FileSearchProviderSelection(FastFind: true)
                : new FileSearchProviderSelection(
                    FastFind: false,
                    FallbackReason: $"FastFind reports unsupported on {platform} (IsSupported={validation.IsSupported})");
        }
        catch (Exception ex)
        {
            // Any exception from either platform call selects the fallback, with its type and
            // message as the reason.
            return new FileSearchProviderSelection(
                FastFind: false,
                FallbackReason: $"FastFind validation threw {ex.GetType().Name}: {ex.Message}");
        }
    }
}

/// <summary>
/// Records which <see cref="IFileSearchService"/> implementation
/// <see cref="ServiceCollectionExtensions.AddFilerSearch(Microsoft.Extensions.DependencyInjection.IServiceCollection, Microsoft.Extensions.Configuration.IConfiguration)"/> registered and why. Useful for
/// pinning a particular path in tests or for diagnostics ("which provider are we using?").
/// </summary>
/// <param name="FastFind">True when the high-performance MFT/inotify/FSEvents path is active.</param>
/// <param name="FallbackReason">Populated when <paramref name="FastFind"/> is false; explains
/// why FastFind was not selected.</param>
public sealed record FileSearchProviderSelection(bool FastFind, string? FallbackReason = null);
