// A small replacement of the FileFlux package, which no registry here serves: only the members Filer calls.
using Microsoft.Extensions.Logging;

namespace FileFlux.Infrastructure.Services;

/// <summary>Document analysis on an OpenAI-compatible endpoint; holds the endpoint it was given.</summary>
public sealed class OpenAICompatibleDocumentAnalysisService : IDocumentAnalysisService
{
    public OpenAICompatibleDocumentAnalysisService(string? endpoint, string? apiKey, string model, ILogger logger)
    {
        Endpoint = endpoint;
        ApiKey = apiKey;
        Model = model;
        Logger = logger;
    }

    public string? Endpoint { get; }

    public string? ApiKey { get; }

    public string Model { get; }

    internal ILogger Logger { get; }
}
