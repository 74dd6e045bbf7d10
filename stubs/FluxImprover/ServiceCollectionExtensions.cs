// A small replacement of the FluxImprover package, which no registry here serves: only the members Filer uses.
using FluxImprover.QAGeneration;
using FluxImprover.QueryPreprocessing;
using FluxImprover.Services;
using Microsoft.Extensions.DependencyInjection;

namespace FluxImprover;

public static class ServiceCollectionExtensions
{
    /// <summary>Registers the QA pipeline and the query preprocessor; the caller registers the <see cref="ITextGenerationService"/>.</summary>
    public static IServiceCollection AddFluxImprover(this IServiceCollection services, ServiceLifetime lifetime = ServiceLifetime.Scoped)
    {
        services.Add(new ServiceDescriptor(typeof(QAPipeline), sp => new QAPipeline(sp.GetRequiredService<ITextGenerationService>()), lifetime));
        services.Add(new ServiceDescriptor(typeof(IQueryPreprocessingService), typeof(QueryPreprocessingService), lifetime));
        return services;
    }
}
