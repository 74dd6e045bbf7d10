// A small replacement of the FileFlux package, which no registry here serves: only the members Filer calls.
using FileFlux.Core;
using Microsoft.Extensions.DependencyInjection;

namespace FileFlux.Readers;

/// <summary>
/// The built-in readers. The image reader takes part only when an <see cref="IImageToTextService"/>
/// is registered; that service is resolved on the first image read, not here.
/// </summary>
internal sealed class DocumentReaderFactory : IDocumentReaderFactory
{
    private readonly IDocumentReader[] _readers;

    public DocumentReaderFactory(IServiceProvider services)
    {
        var readers = new List<IDocumentReader>
        {
            new TextDocumentReader(),
            new HtmlDocumentReader(),
            new CsvDocumentReader(),
            new JsonDocumentReader(),
            new DocxDocumentReader(),
        };
        if (services.GetService<IServiceProviderIsService>()?.IsService(typeof(IImageToTextService)) == true)
        {
            readers.Add(new ImageDocumentReader(services));
        }
        _readers = readers.ToArray();
    }

    public IEnumerable<IDocumentReader> GetAllReaders() => _readers;

    public IDocumentReader? GetReader(string filePath)
    {
        var extension = Path.GetExtension(filePath);
        return _readers.FirstOrDefault(r => r.SupportedExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase));
    }
}
