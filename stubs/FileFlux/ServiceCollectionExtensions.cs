// A small replacement of the FileFlux package, which no registry here serves: only the members Filer calls.
using FileFlux.Core;
using FileFlux.Readers;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace FileFlux;

public static class ServiceCollectionExtensions
{
    /// <summary>Registers the document readers (text, markdown, html, csv, json, docx; images when an
    /// <see cref="IImageToTextService"/> is registered).</summary>
    public static IServiceCollection AddFileFlux(this IServiceCollection services)
    {
        services.TryAddSingleton<IDocumentReaderFactory, DocumentReaderFactory>();
        return services;
    }
}
