// A small replacement of the LMSupply package, which no registry here serves: the generator catalogs and loader; the model loaded is a plain stand-in (no weights here).
using System.Diagnostics.CodeAnalysis;
using LMSupply.Caching;
using LMSupply.Exceptions;
using LMSupply.Generator.Abstractions;
using LMSupply.Generator.Gguf;
using LMSupply.Lifecycle;

namespace LMSupply.Generator
{
    public sealed class GeneratorOptions
    {
        /// <summary>Context window asked for; the catalog's window when null.</summary>
        public int? MaxContextLength { get; set; }

        public string? CacheDirectory { get; set; }

        public ExecutionProvider Provider { get; set; } = ExecutionProvider.Auto;

        public bool DisableAutoDownload { get; set; }
    }

    /// <summary>The "generator" kind: GGUF aliases (<c>gguf:name</c>), ONNX aliases, or repository ids.</summary>
    public sealed class GeneratorArtifacts(GeneratorOptions options) : IModelArtifacts
    {
        private readonly CatalogArtifacts _inner = new("generator", options.CacheDirectory, GeneratorCatalog.RepoOf);

        public string Kind => _inner.Kind;

        public string CacheDirectory => _inner.CacheDirectory;

        public string? ResolveRepoId(string modelId) => _inner.ResolveRepoId(modelId);
    }

    /// <param name="ModelId">The repository id.</param>
    public sealed record GeneratorCatalogEntry(string Alias, string ModelId, string DisplayName, int ContextLength);

    /// <summary>The ONNX chat models.</summary>
    public sealed class GeneratorModelRegistry
    {
        private static readonly GeneratorCatalogEntry[] Entries =
        [
            new("phi-4-mini", "microsoft/Phi-4-mini-instruct-onnx", "Phi-4 Mini (stand-in)", 16384),
            new("phi-3.5-mini", "microsoft/Phi-3.5-mini-instruct-onnx", "Phi-3.5 Mini (stand-in)", 16384),
            new("phi-4", "microsoft/phi-4-onnx", "Phi-4 14B (stand-in)", 16384),
        ];

        public static GeneratorModelRegistry Default { get; } = new();

        public IEnumerable<GeneratorCatalogEntry> GetAvailableModels() => Entries;

        public bool TryResolveCatalog(string aliasOrId, [NotNullWhen(true)] out GeneratorCatalogEntry? entry, out string? reason)
        {
            entry = Entries.FirstOrDefault(e => e.Alias.Equals(aliasOrId, StringComparison.OrdinalIgnoreCase)
                || e.ModelId.Equals(aliasOrId, StringComparison.OrdinalIgnoreCase));
            reason = entry is null ? $"'{aliasOrId}' is not in the generator catalog." : null;
            return entry is not null;
        }
    }

    internal static class GeneratorCatalog
    {
        public const int DefaultContextLength = 8192;

        public static string? RepoOf(string modelId)
            => GgufModelRegistry.Resolve(modelId)?.RepoId
                ?? (GeneratorModelRegistry.Default.TryResolveCatalog(modelId, out var onnx, out _) ? onnx.ModelId : null);

        public static int ContextOf(string modelId)
            => GgufModelRegistry.Resolve(modelId)?.ContextLength
                ?? (GeneratorModelRegistry.Default.TryResolveCatalog(modelId, out var onnx, out _) ? onnx.ContextLength : DefaultContextLength);
    }

    public static class LocalGenerator
    {
        /// <summary>Loads the stand-in model under the model's name; downloads it first unless told not to.</summary>
        public static Task<IGeneratorModel> LoadAsync(string modelId, GeneratorOptions? options = null, CancellationToken cancellationToken = default)
        {
            options ??= new GeneratorOptions();
            var artifacts = new GeneratorArtifacts(options);
            var repo = artifacts.ResolveRepoId(modelId) ?? throw new ModelNotFoundException($"No chat model is known as '{modelId}'.");
            if (!ModelCacheLayout.IsPresent(artifacts.CacheDirectory, repo))
            {
                if (options.DisableAutoDownload)
                {
                    throw new ModelNotFoundException($"The chat model '{modelId}' is not downloaded.");
                }
                ModelCacheLayout.WriteStandIn(artifacts.CacheDirectory, repo, artifacts.Kind);
            }
            var native = GeneratorCatalog.ContextOf(modelId);
            var context = options.MaxContextLength is > 0 and var asked ? Math.Min(asked, native) : native;
            return Task.FromResult<IGeneratorModel>(new StandInGenerator(
                modelId, ModelCacheLayout.StandInFile(artifacts.CacheDirectory, repo), context, native, options.Provider));
        }
    }
}

namespace LMSupply.Generator.Gguf
{
    public sealed record GgufModelInfo(string Alias, string RepoId, string DisplayName, long? EstimatedSizeBytes, int ContextLength);

    /// <summary>The GGUF chat models, by alias (with or without the <c>gguf:</c> prefix) or repository id; <c>default</c> is the curated default.</summary>
    public static class GgufModelRegistry
    {
        private const string CuratedDefault = "qwen3-balanced";

        private static readonly GgufModelInfo[] Models =
        [
            new("qwen3-fast", "unsloth/Qwen3-1.7B-GGUF", "Qwen3 1.7B (stand-in)", ModelCacheLayout.StandInBytes, 32768),
            new("qwen3-balanced", "unsloth/Qwen3-4B-GGUF", "Qwen3 4B (stand-in)", ModelCacheLayout.StandInBytes, 32768),
            new("qwen3-quality", "unsloth/Qwen3-8B-GGUF", "Qwen3 8B (stand-in)", ModelCacheLayout.StandInBytes, 32768),
            new("gemma3-4b", "unsloth/gemma-3-4b-it-GGUF", "Gemma 3 4B (stand-in)", ModelCacheLayout.StandInBytes, 32768),
        ];

        public static IEnumerable<GgufModelInfo> GetAllModels() => Models;

        public static GgufModelInfo? Resolve(string aliasOrRepoId)
        {
            var alias = aliasOrRepoId.StartsWith("gguf:", StringComparison.OrdinalIgnoreCase) ? aliasOrRepoId[5..] : aliasOrRepoId;
            alias = alias.Equals("default", StringComparison.OrdinalIgnoreCase) ? CuratedDefault : alias;
            return Models.FirstOrDefault(m => m.Alias.Equals(alias, StringComparison.OrdinalIgnoreCase)
                || m.RepoId.Equals(alias, StringComparison.OrdinalIgnoreCase));
        }
    }
}
