using System.Text;
using DalraDex.Mcp.Endpoints;
using FileFlux;
using FileFlux.Core;
using Microsoft.Extensions.DependencyInjection;

namespace DalraDex.Mcp.Tools;

/// <summary>
/// A file's own text for a desktop window: a document's extracted text, any other file's bytes when
/// they are text. A refusal carries its fixed code under <see cref="ExceptionDataKeys.McpErrorCode"/>.
/// </summary>
public static class TextWindow
{
    /// <summary>
    /// The FileFlux provider is built once, on the first document read, and then kept for the
    /// process. Lazy's default mode makes concurrent first reads build it only once.
    /// </summary>
    private static readonly Lazy<IDocumentReaderFactory> Readers = new(() =>
        new ServiceCollection().AddFileFlux().BuildServiceProvider().GetRequiredService<IDocumentReaderFactory>());

    public static string Read(string path)
    {
        var file = new FileInfo(path);
        if (!file.Exists) throw new FileNotFoundException("Nothing is at this path.");
        // The size limit applies to documents too and compares the file's bytes, not the extracted
        // text.
        if (file.Length > ExplorerFileText.MaxTextBytes)
            throw Coded(new IOException("The file is larger than the window shows."), ExplorerFileText.ItemTooLarge);

        if (ExplorerFileText.DocumentExtensions.Contains(file.Extension))
        {
            var reader = Readers.Value.GetReader(path)
                ?? throw Coded(new NotSupportedException("No reader takes this document."), ExplorerFileText.DocumentUnreadable);
            try
            {
                // This blocks the calling thread until extraction finishes.
                return reader.ReadAsync(path).GetAwaiter().GetResult();
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                throw Coded(new InvalidDataException("The document's text could not be extracted.", ex), ExplorerFileText.DocumentUnreadable);
            }
        }

        var bytes = File.ReadAllBytes(path);
        // Any zero byte marks the file as binary. UTF-16 text is refused here as well, since an
        // ASCII character such as "A" encodes as 41 00.
        if (Array.IndexOf(bytes, (byte)0) >= 0)
            throw Coded(new InvalidDataException("The file's bytes are not text."), ExplorerFileText.ItemNotText);
        try
        {
            // Throwing on invalid bytes makes malformed UTF-8 raise DecoderFallbackException
            // instead of being silently replaced with U+FFFD.
            using var text = new StreamReader(new MemoryStream(bytes), new UTF8Encoding(false, true), detectEncodingFromByteOrderMarks: true);
            return text.ReadToEnd();
        }
        catch (DecoderFallbackException ex)
        {
            throw Coded(new InvalidDataException("The file's bytes are not text.", ex), ExplorerFileText.ItemNotText);
        }
    }

    /// <summary>
    /// Returns the same exception so callers can write `throw Coded(...)` with the code attached in
    /// Data.
    /// </summary>
    private static Exception Coded(Exception ex, string code)
    {
        ex.Data[ExceptionDataKeys.McpErrorCode] = code;
        return ex;
    }
}
