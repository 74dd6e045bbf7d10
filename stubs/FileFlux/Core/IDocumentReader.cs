// A small replacement of the FileFlux package, which no registry here serves: only the members Filer calls.
namespace FileFlux.Core;

/// <summary>Reads one family of document formats into markdown text.</summary>
public interface IDocumentReader
{
    /// <summary>Extensions this reader takes, with the leading dot (".md").</summary>
    IEnumerable<string> SupportedExtensions { get; }

    /// <summary>Reads the file and returns its text as markdown.</summary>
    Task<string> ReadAsync(string filePath, CancellationToken cancellationToken = default);
}

/// <summary>The registered readers, and the one for a given file.</summary>
public interface IDocumentReaderFactory
{
    IEnumerable<IDocumentReader> GetAllReaders();

    /// <summary>The reader for the file's extension, or null when no reader takes it.</summary>
    IDocumentReader? GetReader(string filePath);
}

/// <summary>
/// Thrown for a document that is encrypted or password-protected. The message carries the
/// reason token <c>extraction_failure_reason=encrypted_document</c>, so a persisted error text
/// still names the cause after the exception itself is gone.
/// </summary>
public sealed class EncryptedDocumentException : Exception
{
    public EncryptedDocumentException(string filePath)
        : base($"'{Path.GetFileName(filePath)}' is encrypted or password-protected (extraction_failure_reason=encrypted_document)")
    {
        FilePath = filePath;
    }

    public string FilePath { get; }
}
