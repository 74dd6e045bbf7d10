// A small replacement of the LMSupply package, which no registry here serves: the embedder gives deterministic vectors from the text's hashed words (no model weights here).
using System.Diagnostics.CodeAnalysis;
using LMSupply.Embedder.Utils;
using LMSupply.Exceptions;

namespace LMSupply.Embedder
{
    public interface IEmbeddingModel : IAsyncDisposable
    {
        string ModelId { get; }

        int Dimensions { get; }

        /// <summary>Names the vector space: vectors of two models are comparable only when it is equal.</summary>
        string? RetrievalVectorSpaceRevision { get; }

        Task<float[]> EmbedAsync(string text, CancellationToken cancellationToken = default);

        Task<float[][]> EmbedBatchAsync(IReadOnlyList<string> texts, CancellationToken cancellationToken = default);
    }

    public sealed class EmbedderOptions
    {
        public ExecutionProvider Provider { get; set; } = ExecutionProvider.Auto;
    }

    public static class LocalEmbedder
    {
        public static IEnumerable<EmbedderModelInfo> GetAllModels() => EmbedderModelRegistry.Default.GetAvailableModels();

        /// <exception cref="ModelNotFoundException">No embedder is known by that name.</exception>
        public static Task<IEmbeddingModel> LoadAsync(string modelId, EmbedderOptions? options = null, CancellationToken cancellationToken = default)
            => EmbedderModelRegistry.Default.TryResolve(modelId, out var info)
                ? Task.FromResult<IEmbeddingModel>(new HashedWordEmbedder(info))
                : throw new ModelNotFoundException($"No embedder is known as '{modelId}'.");
    }

    /// <summary>
    /// Each word is hashed to one dimension with a sign, the counts are summed and the vector is L2-normalised,
    /// so texts sharing words get close vectors.
    /// </summary>
    internal sealed class HashedWordEmbedder(EmbedderModelInfo info) : IEmbeddingModel
    {
        public string ModelId => info.AliasName;

        public int Dimensions => info.Dimensions;

        public string? RetrievalVectorSpaceRevision => "hashed-words-v1";

        public Task<float[]> EmbedAsync(string text, CancellationToken cancellationToken = default)
            => Task.FromResult(Embed(text));

        public Task<float[][]> EmbedBatchAsync(IReadOnlyList<string> texts, CancellationToken cancellationToken = default)
            => Task.FromResult(texts.Select(Embed).ToArray());

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;

        private float[] Embed(string text)
        {
            var vector = new float[Dimensions];
            foreach (var word in TextUnits.Words(text ?? string.Empty))
            {
                var hash = TextUnits.Hash(word);
                vector[(int)(hash % (ulong)Dimensions)] += (hash >> 63) == 0 ? 1f : -1f;
            }
            var norm = MathF.Sqrt(vector.Sum(v => v * v));
            if (norm > 0)
            {
                for (var i = 0; i < vector.Length; i++)
                {
                    vector[i] /= norm;
                }
            }
            return vector;
        }
    }
}

namespace LMSupply.Embedder.Utils
{
    public sealed record EmbedderModelInfo(string AliasName, string RepoId, int Dimensions, string DisplayName, string License);

    public sealed record EmbedderAlias(string Name, string TargetModelId);

    public sealed class EmbedderModelRegistry
    {
        private static readonly EmbedderModelInfo[] Models =
        [
            new("hash-384", "lmsupply/hashed-words-384", 384, "Hashed-word embedder, 384 dimensions", "MIT"),
            new("hash-768", "lmsupply/hashed-words-768", 768, "Hashed-word embedder, 768 dimensions", "MIT"),
            new("hash-1024", "lmsupply/hashed-words-1024", 1024, "Hashed-word embedder, 1024 dimensions", "MIT"),
        ];

        private static readonly EmbedderAlias[] Aliases =
        [
            new("default", "lmsupply/hashed-words-384"),
            new("small", "lmsupply/hashed-words-384"),
            new("base", "lmsupply/hashed-words-768"),
            new("large", "lmsupply/hashed-words-1024"),
        ];

        public static EmbedderModelRegistry Default { get; } = new();

        public IEnumerable<EmbedderModelInfo> GetAvailableModels() => Models;

        public IEnumerable<EmbedderAlias> GetAliases() => Aliases;

        /// <summary>Finds a model by alias name, repository id or registry alias.</summary>
        public bool TryResolve(string nameOrId, [NotNullWhen(true)] out EmbedderModelInfo? info)
        {
            var target = Aliases.FirstOrDefault(a => a.Name.Equals(nameOrId, StringComparison.OrdinalIgnoreCase))?.TargetModelId ?? nameOrId;
            info = Models.FirstOrDefault(m => m.AliasName.Equals(target, StringComparison.OrdinalIgnoreCase)
                || m.RepoId.Equals(target, StringComparison.OrdinalIgnoreCase));
            return info is not null;
        }

        public bool TryResolveCatalog(string nameOrId, [NotNullWhen(true)] out EmbedderModelInfo? info, out string? reason)
        {
            var found = TryResolve(nameOrId, out info);
            reason = found ? null : $"'{nameOrId}' is not in the embedder catalog.";
            return found;
        }
    }
}
