// A small replacement of the LMSupply package, which no registry here serves: the reranker scores documents by their overlap with the query's words (no model weights here).
using System.Diagnostics.CodeAnalysis;
using LMSupply.Caching;
using LMSupply.Exceptions;
using LMSupply.Lifecycle;
using LMSupply.Reranker.Models;

namespace LMSupply.Reranker
{
    public sealed class RerankerOptions
    {
        public string? CacheDirectory { get; set; }

        public bool DisableAutoDownload { get; set; }
    }

    public sealed class RerankerArtifacts(RerankerOptions options) : IModelArtifacts
    {
        private readonly CatalogArtifacts _inner = new(
            "reranker", options.CacheDirectory, id => RerankerModelRegistry.Default.TryResolveCatalog(id, out var m, out _) ? m.Id : null);

        public string Kind => _inner.Kind;

        public string CacheDirectory => _inner.CacheDirectory;

        public string? ResolveRepoId(string modelId) => _inner.ResolveRepoId(modelId);
    }

    public sealed record RerankerDescription(string Id, string DisplayName, string License, long DownloadBytes);

    public sealed record RerankResult(int Index, float Score, string Document);

    public interface IRerankerModel : IAsyncDisposable
    {
        string ModelId { get; }

        /// <summary>Documents ordered by score, best first, at most <paramref name="topK"/>.</summary>
        Task<IReadOnlyList<RerankResult>> RerankAsync(string query, IReadOnlyList<string> documents, int? topK = null, CancellationToken cancellationToken = default);
    }

    public static class LocalReranker
    {
        /// <summary>
        /// Every name the catalog knows reports the same fixed size, while the library reports the
        /// size of that reranker's model files; options and the token are not used here.
        /// </summary>
        public static Task<long> GetDownloadSizeBytesAsync(string modelId, RerankerOptions options, CancellationToken cancellationToken = default)
            => Task.FromResult(Describe(modelId).DownloadBytes);

        /// <exception cref="ArgumentException">No reranker is known by that name.</exception>
        public static RerankerDescription Describe(string modelId)
            => RerankerModelRegistry.Default.TryResolveCatalog(modelId, out var m, out var reason)
                ? new RerankerDescription(m.Id, m.DisplayName, m.License, ModelCacheLayout.StandInBytes)
                : throw new ArgumentException(reason, nameof(modelId));

        public static Task<IRerankerModel> LoadAsync(string modelId, RerankerOptions? options = null, CancellationToken cancellationToken = default)
        {
            options ??= new RerankerOptions();
            var artifacts = new RerankerArtifacts(options);
            var repo = artifacts.ResolveRepoId(modelId) ?? throw new ModelNotFoundException($"No reranker is known as '{modelId}'.");
            if (!ModelCacheLayout.IsPresent(artifacts.CacheDirectory, repo))
            {
                if (options.DisableAutoDownload)
                {
                    throw new ModelNotFoundException($"The reranker '{modelId}' is not downloaded.");
                }
                ModelCacheLayout.WriteStandIn(artifacts.CacheDirectory, repo, artifacts.Kind);
            }
            return Task.FromResult<IRerankerModel>(new WordOverlapReranker(modelId));
        }
    }

    /// <summary>A document's score is the share of the query's distinct words it contains.</summary>
    internal sealed class WordOverlapReranker(string modelId) : IRerankerModel
    {
        public string ModelId { get; } = modelId;

        public Task<IReadOnlyList<RerankResult>> RerankAsync(string query, IReadOnlyList<string> documents, int? topK = null, CancellationToken cancellationToken = default)
        {
            var words = TextUnits.Words(query).ToHashSet(StringComparer.Ordinal);
            var ranked = documents
                .Select((doc, i) =>
                {
                    var present = TextUnits.Words(doc).ToHashSet(StringComparer.Ordinal);
                    var score = words.Count == 0 ? 0f : words.Count(present.Contains) / (float)words.Count;
                    return new RerankResult(i, score, doc);
                })
                .OrderByDescending(r => r.Score)
                .ThenBy(r => r.Index)
                .Take(topK ?? documents.Count)
                .ToList();
            return Task.FromResult<IReadOnlyList<RerankResult>>(ranked);
        }

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}

namespace LMSupply.Reranker.Models
{
    public sealed record RerankerModelInfo(string Id, string DisplayName, string License);

    public sealed class RerankerModelRegistry
    {
        private static readonly RerankerModelInfo WordOverlap = new("lmsupply/word-overlap-reranker", "Word-overlap reranker", "MIT");

        private static readonly string[] Aliases = ["default", "fast", "multilingual", "multilingual-fast"];

        public static RerankerModelRegistry Default { get; } = new();

        public IEnumerable<RerankerModelInfo> GetAvailableModels() => [WordOverlap];

        public bool TryResolveCatalog(string nameOrId, [NotNullWhen(true)] out RerankerModelInfo? model, out string? reason)
        {
            var known = Aliases.Contains(nameOrId, StringComparer.OrdinalIgnoreCase) || WordOverlap.Id.Equals(nameOrId, StringComparison.OrdinalIgnoreCase);
            model = known ? WordOverlap : null;
            reason = known ? null : $"'{nameOrId}' is not in the reranker catalog.";
            return known;
        }
    }
}
