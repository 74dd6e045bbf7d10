/*
 * Exposes the host's local image-understanding stack: readable install state, download progress
 * and last error, an OCR language chosen from a supported list, and calls to load the models and
 * describe images.
 */
namespace DalraDex.Rag.Media;

/// <summary>The local image-understanding stack as the host uses it (<see cref="LocalVisionRuntime"/>).</summary>
public interface ILocalVisionRuntime
{
    MediaRuntimeState State { get; }

    bool IsModelCached { get; }

    double? DownloadProgressPercent { get; }

    string? LastError { get; }

    string OcrLanguage { get; }

    /// <summary>
    /// Tells whether the effective OCR language came from the user's choice, the system locale, or
    /// a fallback.
    /// </summary>
    MediaRuntimeOptions.OcrLanguageSource OcrLanguageSource { get; }

    IReadOnlyList<string> SupportedOcrLanguages { get; }

    Task SetOcrLanguageAsync(string language, CancellationToken cancellationToken);

    Task<CaptionerDescription> DescribeCaptionerAsync(CancellationToken cancellationToken);

    Task<ModelDownloadDescription> DescribeOcrAsync(CancellationToken cancellationToken);

    Task EnsureLoadedAsync(CancellationToken cancellationToken);

    Task<IReadOnlyList<LocalVisionDescription>> DescribeAsync(IReadOnlyList<byte[]> images, CancellationToken cancellationToken);
}
