/*
 * Wraps local LMSupply models behind the embedding, reranking and image-to-text interfaces used by
 * retrieval and indexing. The embedding service can know its identity before loading: with the
 * loader constructor, the model loads on the first embedding request and a callback then receives
 * it. The reranker sends only candidate texts to the model and maps each returned index back to
 * the original candidate. The image service combines OCR with an optional caption. It disposes
 * those models only when it owns them.
 */
using FileFlux;
using FluxIndex.Core.Application.Interfaces;
using FluxIndex.Core.Domain.ValueObjects;
using LMSupply.Captioner;
using LMSupply.Embedder;
using LMSupply.Ocr;
using LMSupply.Reranker;
using Microsoft.Extensions.Logging;
using RerankResult = FluxIndex.Core.Application.Interfaces.RerankResult;

namespace DalraDex.Rag.Services;

/// <summary>
/// Embeddings from a local LMSupply embedder. Built either over a loaded model, or over a loader that
/// runs on first use (the identity is known before: model and dimension from the catalog).
/// </summary>
public sealed class LMSupplyEmbeddingService : IEmbeddingService
{
    private readonly string _model;
    private readonly int _dimension;
    /// <summary>
    /// With the loader constructor, this defers the model load to the first use of Value; the other
    /// constructor wraps a model that is already loaded.
    /// </summary>
    private readonly Lazy<IEmbeddingModel> _embedder;

    public LMSupplyEmbeddingService(string model, int dimension, Func<IEmbeddingModel> load, Action<IEmbeddingModel> onLoaded)
    {
        _model = model;
        _dimension = dimension;
        // ExecutionAndPublication lets concurrent first callers share one run of load and onLoaded
        // instead of loading twice; if load throws, the Lazy keeps that exception and later uses
        // rethrow it.
        _embedder = new Lazy<IEmbeddingModel>(() =>
        {
            var loaded = load();
            onLoaded(loaded);
            return loaded;
        }, LazyThreadSafetyMode.ExecutionAndPublication);
    }

    public LMSupplyEmbeddingService(IEmbeddingModel model)
    {
        _model = model.ModelId;
        _dimension = model.Dimensions;
        _embedder = new Lazy<IEmbeddingModel>(model);
    }

    /// <summary>
    /// The revision the identity carries: the configured one, else the one the loaded model reports,
    /// else none.
    /// </summary>
    public static string? ResolveEffectiveRevision(string model, string? configuredRevision, string? loadedRevision)
        => !string.IsNullOrWhiteSpace(configuredRevision) ? configuredRevision
            : !string.IsNullOrWhiteSpace(loadedRevision) ? loadedRevision
            : null;

    /// <summary>
    /// VectorSpaceRevision is null until the model has loaded, so a lazily built service can report
    /// a different identity before and after its first embedding.
    /// </summary>
    public EmbeddingIdentity GetIdentity() => new()
    {
        Provider = "local",
        Model = _model,
        Dimension = _dimension,
        Revision = ResolveEffectiveRevision(_model, null, null),
        VectorSpaceRevision = _embedder.IsValueCreated ? _embedder.Value.RetrievalVectorSpaceRevision : null,
    };

    public string GetModelName() => _model;

    public async Task<float[]> GenerateEmbeddingAsync(string text, CancellationToken cancellationToken = default)
    {
        // Once the model is loaded, it is used directly; the first call runs the blocking load on
        // the thread pool, and the token only prevents a load that has not started yet.
        var embedder = _embedder.IsValueCreated
            ? _embedder.Value
            : await Task.Run(() => _embedder.Value, cancellationToken).ConfigureAwait(false);
        return await embedder.EmbedAsync(text, cancellationToken).ConfigureAwait(false);
    }
}

/// <summary>Reranking with a local LMSupply reranker model.</summary>
public sealed partial class LMSupplyRerankerService : IReranker
{
    private readonly IRerankerModel _model;
    private readonly ILogger<LMSupplyRerankerService> _logger;

    public LMSupplyRerankerService(IRerankerModel model, ILogger<LMSupplyRerankerService> logger)
    {
        _model = model;
        _logger = logger;
    }

    public async Task<IEnumerable<RerankResult>> RerankAsync(
        string query, IEnumerable<RetrievalCandidate> candidates, RerankOptions options, CancellationToken cancellationToken = default)
    {
        // Materialized once, because each scored result points back into this list by position.
        var list = candidates.ToList();
        if (list.Count == 0)
            return [];
        // Only the texts go to the model; each returned Index is a position in list, e.g. Index 2
        // recovers the third candidate's Id and initial score and rank.
        var scored = await _model.RerankAsync(query, list.Select(c => c.Content).ToList(), options.TopN, cancellationToken)
            .ConfigureAwait(false);
        LogReranked(_logger, list.Count, _model.ModelId);
        // Output follows the model's result order, and candidates the model does not return are
        // dropped.
        return scored.Select(s => new RerankResult
        {
            Id = list[s.Index].Id,
            Content = list[s.Index].Content,
            InitialScore = list[s.Index].InitialScore,
            InitialRank = list[s.Index].InitialRank,
            RerankScore = s.Score,
        }).ToList();
    }

    [LoggerMessage(Level = LogLevel.Debug, Message = "Reranked {Count} candidates with {Model}")]
    private static partial void LogReranked(ILogger logger, int count, string model);
}

/// <summary>A reranker resolved for one use (a disabled local reranker whose weights are present).</summary>
public sealed class PerUseReranker(IReranker inner) : IReranker
{
    public Task<IEnumerable<RerankResult>> RerankAsync(
        string query, IEnumerable<RetrievalCandidate> candidates, RerankOptions options, CancellationToken cancellationToken = default)
        => inner.RerankAsync(query, candidates, options, cancellationToken);
}

/// <summary>
/// Image to text with the local models: the recognized text, preceded by <c>[Image: caption]</c>
/// when a captioner is present.
/// </summary>
public sealed partial class LMSupplyImageToTextService : IImageToTextService, IAsyncDisposable
{
    private readonly IOcr _ocr;
    private readonly ICaptionerModel? _captioner;
    /// <summary>
    /// When false, the OCR and captioner are borrowed, and DisposeAsync leaves them to whoever
    /// created them.
    /// </summary>
    private readonly bool _ownsModels;
    private readonly ILogger<LMSupplyImageToTextService> _logger;

    public LMSupplyImageToTextService(IOcr ocr, ILogger<LMSupplyImageToTextService> logger, ICaptionerModel? captioner = null, bool ownsModels = true)
    {
        _ocr = ocr;
        _logger = logger;
        _captioner = captioner;
        _ownsModels = ownsModels;
    }

    public async Task<ImageToTextResult> ExtractTextAsync(byte[] imageData, CancellationToken cancellationToken = default)
    {
        try
        {
            var text = (await Task.Run(() => _ocr.RecognizeAsync(imageData, cancellationToken), cancellationToken).ConfigureAwait(false)).FullText;
            if (_captioner is not null)
            {
                var caption = await Task.Run(() => _captioner.CaptionAsync(imageData, cancellationToken), cancellationToken).ConfigureAwait(false);
                // E.g. a caption of "a cat" and OCR text "hello" give "[Image: a cat]\nhello".
                text = $"[Image: {caption.Caption}]\n{text}";
            }
            return new ImageToTextResult { ExtractedText = text };
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any failure except cancellation becomes an error result rather than an exception, so
            // the caller keeps going; cancellation still propagates.
            LogExtractFailed(_logger, imageData.Length, ex);
            return new ImageToTextResult { ErrorMessage = ex.Message };
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (!_ownsModels)
            return;
        await _ocr.DisposeAsync().ConfigureAwait(false);
        if (_captioner is not null)
            await _captioner.DisposeAsync().ConfigureAwait(false);
    }

    [LoggerMessage(Level = LogLevel.Warning, Message = "Image to text failed for an image of {Bytes} bytes")]
    private static partial void LogExtractFailed(ILogger logger, int bytes, Exception ex);
}
