// A small replacement of the LMSupply package, which no registry here serves: the captioner is a plain stand-in (no model weights here) that answers from the image it is given: its format, size and length.
using System.Diagnostics.CodeAnalysis;
using LMSupply.Caching;
using LMSupply.Captioner.Models;
using LMSupply.Exceptions;
using LMSupply.Lifecycle;

namespace LMSupply.Captioner
{
    public sealed class CaptionerOptions
    {
        public string? CacheDirectory { get; set; }

        /// <summary>Words kept in a caption at most.</summary>
        public int MaxLength { get; set; } = 50;

        public bool DisableAutoDownload { get; set; }
    }

    public sealed class CaptionerArtifacts(CaptionerOptions options) : IModelArtifacts
    {
        private readonly CatalogArtifacts _inner = new(
            "captioner", options.CacheDirectory, id => CaptionerModelRegistry.Default.TryResolveCatalog(id, out var m, out _) ? m.RepoId : null);

        public string Kind => _inner.Kind;

        public string CacheDirectory => _inner.CacheDirectory;

        public string? ResolveRepoId(string modelId) => _inner.ResolveRepoId(modelId);
    }

    public sealed record CaptionResult(string Caption);

    public interface ICaptionerModel : IAsyncDisposable
    {
        string ModelId { get; }

        Task<CaptionResult> CaptionAsync(byte[] imageData, CancellationToken cancellationToken = default);
    }

    public static class LocalCaptioner
    {
        public static Task<long> GetDownloadSizeBytesAsync(string modelId, CaptionerOptions options, CancellationToken cancellationToken = default)
            => CaptionerModelRegistry.Default.TryResolveCatalog(modelId, out _, out var reason)
                ? Task.FromResult(ModelCacheLayout.StandInBytes)
                : throw new ModelNotFoundException(reason!);

        public static Task<ICaptionerModel> LoadAsync(
            string modelId, CaptionerOptions? options = null, IProgress<DownloadProgress>? progress = null, CancellationToken cancellationToken = default)
        {
            options ??= new CaptionerOptions();
            var artifacts = new CaptionerArtifacts(options);
            var repo = artifacts.ResolveRepoId(modelId) ?? throw new ModelNotFoundException($"No captioner is known as '{modelId}'.");
            if (!ModelCacheLayout.IsPresent(artifacts.CacheDirectory, repo))
            {
                if (options.DisableAutoDownload)
                {
                    throw new ModelNotFoundException($"The captioner '{modelId}' is not downloaded.");
                }
                // Where the real library would fetch the model's files, this stub writes one
                // padded placeholder file into the cache and reports a single completed progress
                // step.
                ModelCacheLayout.WriteStandIn(artifacts.CacheDirectory, repo, artifacts.Kind);
                progress?.Report(new DownloadProgress
                {
                    Phase = DownloadPhase.Completed,
                    FileName = ModelCacheLayout.StandInFileName,
                    BytesDownloaded = ModelCacheLayout.StandInBytes,
                    TotalBytes = ModelCacheLayout.StandInBytes,
                });
            }
            return Task.FromResult<ICaptionerModel>(new StandInCaptioner(modelId, Math.Max(1, options.MaxLength)));
        }
    }

    internal sealed class StandInCaptioner(string modelId, int maxWords) : ICaptionerModel
    {
        public string ModelId { get; } = modelId;

        public Task<CaptionResult> CaptionAsync(byte[] imageData, CancellationToken cancellationToken = default)
        {
            // The caption here comes only from the image's format, size and byte length, not from
            // a model reading the image as a real captioner does, though the word limit is still
            // applied.
            var words = $"stand-in caption (no caption weights here): {ImageFacts.Describe(imageData)}".Split(' ');
            return Task.FromResult(new CaptionResult(string.Join(' ', words.Take(maxWords))));
        }

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}

namespace LMSupply.Captioner.Models
{
    public sealed record CaptionerModelInfo(string Alias, string RepoId, string DisplayName, string License);

    public sealed class CaptionerModelRegistry
    {
        private static readonly CaptionerModelInfo StandIn = new("default", "lmsupply/standin-captioner", "Stand-in image captioner", "MIT");

        public static CaptionerModelRegistry Default { get; } = new();

        public IEnumerable<CaptionerModelInfo> GetAvailableModels() => [StandIn];

        public bool TryResolveCatalog(string nameOrId, [NotNullWhen(true)] out CaptionerModelInfo? model, out string? reason)
        {
            var known = nameOrId.Equals(StandIn.Alias, StringComparison.OrdinalIgnoreCase) || nameOrId.Equals(StandIn.RepoId, StringComparison.OrdinalIgnoreCase);
            model = known ? StandIn : null;
            reason = known ? null : $"'{nameOrId}' is not in the captioner catalog.";
            return known;
        }
    }
}
