// A small replacement of the FileFlux package, which no registry here serves: only the members Filer calls.
namespace FileFlux;

/// <summary>Turns an image into text (OCR, optionally a caption); used for image files when registered.</summary>
public interface IImageToTextService
{
    Task<ImageToTextResult> ExtractTextAsync(byte[] imageData, CancellationToken cancellationToken = default);
}

/// <summary>The text read from one image, or why it could not be read.</summary>
public sealed class ImageToTextResult
{
    public string? ExtractedText { get; init; }

    public string? ErrorMessage { get; init; }
}

/// <summary>
/// LLM-backed document analysis. Filer only registers it (OpenAI-compatible, on the Improver
/// endpoint); no member of it is called, so it declares none.
/// </summary>
public interface IDocumentAnalysisService
{
}
