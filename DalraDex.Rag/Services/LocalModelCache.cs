using System.Collections.Concurrent;
using LMSupply.Captioner;
using LMSupply.Embedder;
using LMSupply.Ocr;
using LMSupply.Reranker;

namespace DalraDex.Rag.Services;

/// <summary>The kinds of model <see cref="LocalModelCache"/> keeps loaded.</summary>
public enum LoadedModelKind
{
    Embedding,
    Reranker,
    Ocr,
    Captioner,
}

/// <summary>
/// The process-wide cache of loaded local models: each model is loaded once and shared by every
/// service that asks for it. A load that fails is not remembered, so the next ask tries again.
/// </summary>
public static class LocalModelCache
{
    /// <summary>
    /// The key is the kind plus the requested id, so the same id under two kinds gives two entries.
    /// Lazy makes one load per key even if GetOrAdd runs its factory twice in a race.
    /// </summary>
    private static readonly ConcurrentDictionary<(LoadedModelKind Kind, string Key), Lazy<object>> Loaded = new();

    /// <summary>
    /// Options only matter on the first call for a model; later calls get the already loaded
    /// instance whatever options they pass.
    /// </summary>
    public static IEmbeddingModel GetEmbedder(string model, EmbedderOptions? options = null)
        => Get(LoadedModelKind.Embedding, model, () => LocalEmbedder.LoadAsync(model, options));

    public static IRerankerModel GetReranker(string model)
        => Get(LoadedModelKind.Reranker, model, () => LocalReranker.LoadAsync(model));

    /// <summary>A text recognizer by its detection and recognition models.</summary>
    public static IOcr GetOcr(string detectionModel, string recognitionModel)
        => Get(LoadedModelKind.Ocr, detectionModel + "|" + recognitionModel,
            () => LocalOcr.LoadAsync(detectionModel, recognitionModel));

    /// <summary>The text recognizer for <paramref name="language"/>; without <paramref name="allowDownload"/> only a cached one loads.</summary>
    public static IOcr GetOcrForLanguage(string language, bool allowDownload)
        => Get(LoadedModelKind.Ocr, language,
            () => LocalOcr.LoadForLanguageAsync(language, new OcrOptions { DisableAutoDownload = !allowDownload }));

    public static ICaptionerModel GetCaptioner(string model, CaptionerOptions options, bool allowDownload)
    {
        // The caller's options object is changed even when a cached captioner is returned and
        // these options go unused.
        options.DisableAutoDownload = !allowDownload;
        return Get(LoadedModelKind.Captioner, model, () => LocalCaptioner.LoadAsync(model, options));
    }

    public static ICaptionerModel GetCaptioner(string model, IProgress<LMSupply.DownloadProgress>? onProgress, bool allowDownload)
        => Get(LoadedModelKind.Captioner, model,
            () => LocalCaptioner.LoadAsync(model, new CaptionerOptions { DisableAutoDownload = !allowDownload }, onProgress));

    /// <summary>The models loaded so far, by kind and the id they were asked for.</summary>
    public static IReadOnlyList<(LoadedModelKind Kind, string ModelId)> LoadedModels()
        => [.. Loaded.Where(e => e.Value.IsValueCreated).Select(e => (e.Key.Kind, e.Key.Key))];

    private static T Get<T>(LoadedModelKind kind, string key, Func<Task<T>> load)
        where T : class
    {
        // The async loader is waited on synchronously inside the Lazy. ExecutionAndPublication
        // makes concurrent callers of one key wait for that single load.
        var lazy = Loaded.GetOrAdd((kind, key), _ => new Lazy<object>(
            () => load().GetAwaiter().GetResult(), LazyThreadSafetyMode.ExecutionAndPublication));
        try
        {
            return (T)lazy.Value;
        }
        catch
        {
            // In this mode a Lazy keeps its exception, so the entry is removed to let the next ask
            // reload. Removal requires the same Lazy instance, so an entry added by another caller
            // after the failure stays.
            Loaded.TryRemove(new KeyValuePair<(LoadedModelKind, string), Lazy<object>>((kind, key), lazy));
            throw;
        }
    }
}
