using FileFlux.Core;

namespace DalraDex.Rag;

/// <summary>
/// Supported document formats for RAG ingestion.
/// Auto-discovers formats from registered FileFlux readers.
/// </summary>
public sealed class SupportedFormats
{
    /// <summary>
    /// Entries always carry a leading dot. Matching ignores case, so "report.PDF" matches ".pdf".
    /// </summary>
    private readonly HashSet<string> _extensions;

    /// <summary>
    /// Create from IDocumentReaderFactory (auto-discovers all registered reader formats).
    /// </summary>
    public SupportedFormats(IDocumentReaderFactory readerFactory)
    {
        _extensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var reader in readerFactory.GetAllReaders())
        {
            foreach (var ext in reader.SupportedExtensions)
                _extensions.Add(ext.StartsWith('.') ? ext : "." + ext);
        }
    }

    /// <summary>
    /// Create from an explicit list of extensions.
    /// </summary>
    public SupportedFormats(IEnumerable<string> extensions)
    {
        _extensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var ext in extensions)
            _extensions.Add(ext.StartsWith('.') ? ext : "." + ext);
    }

    /// <summary>
    /// Set of supported file extensions (e.g., ".pdf", ".txt", ".docx").
    /// </summary>
    public IReadOnlySet<string> Extensions => _extensions;

    /// <summary>
    /// Check if a file path has a supported extension.
    /// </summary>
    public bool IsSupported(string filePath)
    {
        var ext = Path.GetExtension(filePath);
        // A name with no extension, or one ending in a dot, gives an empty extension and is never
        // supported.
        return !string.IsNullOrEmpty(ext) && _extensions.Contains(ext);
    }
}
