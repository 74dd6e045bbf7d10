using LMSupply;
using LMSupply.Embedder;
using LMSupply.Embedder.Utils;

namespace DalraDex.Rag.Services;

/// <summary>
/// Resolves a configured FluxIndex/LMSupply embedding model id or alias
/// to public embedding metadata.
///
/// Event-ledger packets should name the model that actually produced a
/// vector. FluxIndex's local embedder accepts registry aliases such as
/// <c>"small"</c>, so the factory must resolve aliases before storing
/// metadata. Unknown custom model ids intentionally return false: callers
/// should record that the model is unresolved rather than inventing a
/// dimension or default modelId.
/// </summary>
public static class EmbeddingMetadataResolver
{
    public readonly record struct EmbeddingMetadata(string ModelId, int Dimension);

    public static bool TryResolve(string? configuredModel, out EmbeddingMetadata metadata)
    {
        // Every false return leaves metadata at default, so callers must check the result before
        // reading it.
        metadata = default;
        if (string.IsNullOrWhiteSpace(configuredModel))
            return false;

        var registry = EmbedderModelRegistry.Default;
        if (registry is null)
            return false;

        var known = LocalEmbedder.GetAllModels()?.ToList();
        if (known is null || known.Count == 0)
            return false;

        // First consult the known roster, then the registry aliases whose
        // target is part of that roster. The resolved model must itself be
        // in the roster as well.
        if (!IsKnownAlias(registry, known, configuredModel))
            return false;
        if (!registry.TryResolve(configuredModel, out var info) || info is null)
            return false;
        // The registry may resolve to a model outside the local roster; rejecting that keeps the
        // packet naming only a model that produced vectors.
        if (!known.Any(m => string.Equals(m.AliasName, info.AliasName, StringComparison.OrdinalIgnoreCase)))
            return false;

        // A non-positive dimension or blank name counts as unresolved rather than recorded.
        if (info.Dimensions <= 0 || string.IsNullOrWhiteSpace(info.AliasName))
            return false;

        // The resolved alias name is stored, not the configured input.
        metadata = new EmbeddingMetadata(info.AliasName, info.Dimensions);
        return true;
    }

    private static bool IsKnownAlias(
        EmbedderModelRegistry registry,
        IReadOnlyList<EmbedderModelInfo> known,
        string configuredModel)
    {
        if (known.Any(m => string.Equals(m.AliasName, configuredModel, StringComparison.OrdinalIgnoreCase)))
            return true;

        // Only the first alias with a matching name decides; later duplicates are never checked.
        foreach (var alias in registry.GetAliases())
        {
            if (!string.Equals(alias.Name, configuredModel, StringComparison.OrdinalIgnoreCase))
                continue;

            var target = alias.TargetModelId;
            // The target may match either a repo id or an alias name.
            return !string.IsNullOrWhiteSpace(target) && known.Any(m =>
                string.Equals(m.RepoId, target, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(m.AliasName, target, StringComparison.OrdinalIgnoreCase));
        }

        return false;
    }
}
