using DalraDex.Agent.Config;
using DalraDex.Agent.Options;
using DalraDex.Agent.Tools;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace DalraDex.Agent.Extensions;

/// <summary>
/// Registers the local Filer domain — config binding and the host tools — on
/// the host's service collection. Called from the host builder.
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Adds the dalradex agent services: binds <c>FilerAgentOptions</c> from
    /// the <c>FilerAgent</c> configuration section, registers the captured
    /// spawn environment and the folder boundary derived from it, and
    /// registers the Filer tools plus the FILER.md loader.
    /// </summary>
    public static IServiceCollection AddFilerAgent(this IServiceCollection services, IConfiguration configuration)
    {
        services.Configure<FilerAgentOptions>(configuration.GetSection("FilerAgent"));

        // TryAdd keeps an already-registered instance rather than re-capturing.
        services.TryAddSingleton(_ => AgentSpawnEnvironment.FromProcess());

        // The boundary comes from whichever AgentSpawnEnvironment is registered, so an environment
        // registered earlier and kept by TryAdd also decides the boundary.
        services.AddSingleton(sp => FolderBoundary.From(sp.GetRequiredService<AgentSpawnEnvironment>()));
        // These are plain AddSingleton calls, so calling AddFilerAgent twice registers each
        // service twice; resolution then returns the last one.
        services.AddSingleton<FileSystemTools>();
        services.AddSingleton<ShellTools>();
        services.AddSingleton<FilerMdLoader>();

        return services;
    }
}
