// A small replacement of the LMSupply package, which no registry here serves: OCR is a plain stand-in (no model weights here) that answers from the image it is given: its format, size and length.
using LMSupply.Caching;
using LMSupply.Exceptions;
using LMSupply.Lifecycle;
using LMSupply.Ocr.Models;

namespace LMSupply.Ocr
{
    public sealed class OcrOptions
    {
        public string? CacheDirectory { get; set; }

        public bool DisableAutoDownload { get; set; }
    }

    /// <summary>The "ocr" kind; a model id is a language code, naming its recognizer.</summary>
    public sealed class OcrArtifacts(OcrOptions options) : IModelArtifacts
    {
        private readonly CatalogArtifacts _inner = new(
            "ocr", options.CacheDirectory, id => OcrRecognitionModelRegistry.Default.TryResolveForLanguage(id)?.RepoId);

        public string Kind => _inner.Kind;

        public string CacheDirectory => _inner.CacheDirectory;

        public string? ResolveRepoId(string modelId) => _inner.ResolveRepoId(modelId);
    }

    public sealed record OcrResult(string FullText);

    public interface IOcr : IAsyncDisposable
    {
        bool IsGpuActive { get; }

        Task<OcrResult> RecognizeAsync(byte[] imageData, CancellationToken cancellationToken = default);
    }

    public static class LocalOcr
    {
        public static IEnumerable<string> GetSupportedLanguages() => OcrRecognitionModelRegistry.Languages;

        /// <summary>
        /// Every language the registry knows reports the same fixed size and any other reports 0,
        /// while the library reports the size of the model files it would fetch; options and the
        /// token are not used here.
        /// </summary>
        public static Task<long> GetDownloadSizeBytesAsync(string language, OcrOptions options, CancellationToken cancellationToken = default)
            => Task.FromResult(OcrRecognitionModelRegistry.Default.ResolveForLanguage(language) is not null ? ModelCacheLayout.StandInBytes : 0);

        public static Task<IOcr> LoadForLanguageAsync(string language, OcrOptions? options = null, CancellationToken cancellationToken = default)
            => LoadAsync("auto", OcrRecognitionModelRegistry.Default.ResolveForLanguage(language).RepoId, options, cancellationToken);

        /// <param name="recognitionModel">A recognizer's repository id or language code.</param>
        public static Task<IOcr> LoadAsync(string detectionModel, string recognitionModel, OcrOptions? options = null, CancellationToken cancellationToken = default)
        {
            options ??= new OcrOptions();
            var detection = OcrDetectionModelRegistry.Default.Resolve(detectionModel);
            var artifacts = new OcrArtifacts(options);
            var repo = artifacts.ResolveRepoId(recognitionModel)
                ?? throw new ModelNotFoundException($"No text recognizer is known as '{recognitionModel}'.");
            if (!ModelCacheLayout.IsPresent(artifacts.CacheDirectory, repo))
            {
                if (options.DisableAutoDownload)
                {
                    throw new ModelNotFoundException($"The text recognizer '{recognitionModel}' is not downloaded.");
                }
                ModelCacheLayout.WriteStandIn(artifacts.CacheDirectory, repo, artifacts.Kind);
            }
            return Task.FromResult<IOcr>(new StandInOcr(detection.RepoId, repo));
        }
    }

    internal sealed class StandInOcr(string detection, string recognition) : IOcr
    {
        public bool IsGpuActive => false;

        public Task<OcrResult> RecognizeAsync(byte[] imageData, CancellationToken cancellationToken = default)
            => Task.FromResult(new OcrResult(
                $"LMSupply stand-in OCR ({detection} + {recognition}, no text recognition weights here) read no text from {ImageFacts.Describe(imageData)}."));

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}

namespace LMSupply.Ocr.Models
{
    public sealed record OcrDetectionModelInfo(string Alias, string RepoId, string DisplayName, string License);

    public sealed record OcrRecognitionModelInfo(string Language, string RepoId, string DisplayName, string License);

    public sealed record OcrModelInfo(OcrDetectionModelInfo DetectionModel, OcrRecognitionModelInfo RecognitionModel)
    {
        public string License => DetectionModel.License == RecognitionModel.License
            ? RecognitionModel.License
            : $"{DetectionModel.License} / {RecognitionModel.License}";
    }

    public sealed class OcrDetectionModelRegistry
    {
        private static readonly OcrDetectionModelInfo StandIn = new("auto", "lmsupply/standin-ocr-detector", "Stand-in text detector", "MIT");

        public static OcrDetectionModelRegistry Default { get; } = new();

        /// <exception cref="ModelNotFoundException">No detector is known by that name.</exception>
        public OcrDetectionModelInfo Resolve(string alias)
            => alias is "auto" or "default" || alias.Equals(StandIn.RepoId, StringComparison.OrdinalIgnoreCase)
                ? StandIn
                : throw new ModelNotFoundException($"No text detector is known as '{alias}'.");
    }

    public sealed class OcrRecognitionModelRegistry
    {
        internal static readonly string[] Languages = ["en", "ko", "ja", "zh", "de", "fr", "es", "it", "pt", "ru"];

        public static OcrRecognitionModelRegistry Default { get; } = new();

        /// <exception cref="ModelNotFoundException">No recognizer reads that language.</exception>
        public OcrRecognitionModelInfo ResolveForLanguage(string language)
            => TryResolveForLanguage(language) ?? throw new ModelNotFoundException($"No text recognizer reads '{language}'.");

        internal OcrRecognitionModelInfo? TryResolveForLanguage(string languageOrRepo)
        {
            var code = Languages.FirstOrDefault(l => l.Equals(languageOrRepo, StringComparison.OrdinalIgnoreCase)
                || $"lmsupply/standin-ocr-{l}".Equals(languageOrRepo, StringComparison.OrdinalIgnoreCase));
            return code is null ? null : new OcrRecognitionModelInfo(code, $"lmsupply/standin-ocr-{code}", $"Stand-in text recognizer ({code})", "MIT");
        }
    }
}
