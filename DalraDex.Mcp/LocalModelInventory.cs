using DalraDex.Rag.Services;
using LMSupply.Captioner.Models;
using LMSupply.Download;
using LMSupply.Embedder.Utils;
using LMSupply.Generator;
using LMSupply.Generator.Gguf;
using LMSupply.Reranker.Models;

namespace DalraDex.Mcp;

/// <summary>
/// Backs <c>/local/models</c> (this used to scan the same cache directory a
/// second time and diverge from the status count). Every row is an LMSupply catalog
/// <c>repoId</c> — the SAME key the cached-files panel and export join on — with
/// the friendly name, on-disk size, and an In-use flag. No filesystem scanning and
/// no alias; the authoritative listing is
/// <c>LMSupply.Download.CacheManager.GetCachedModelsWithInfo</c>.
/// </summary>
internal static class LocalModelInventory
{
    /// <summary>
    /// <c>repoId → (kind, displayName)</c>, covering every kind the panels show. Kind
    /// comes from the catalog that actually LISTS the weights, because
    /// <c>DetectedModelType</c> stops at the architecture: a <c>Gemma4</c> model is
    /// multimodal — the chat catalog is the only place that says so.
    /// </summary>
    private static readonly Lazy<Dictionary<string, (string Kind, string? Name)>> s_catalog = new(() =>
    {
        // Keys are compared case-insensitively. Lookups ignore case, and TryAdd treats case
        // variants of one repoId as the same entry, so first registration wins across them too.
        var map = new Dictionary<string, (string, string?)>(StringComparer.OrdinalIgnoreCase);

        // Registration order IS precedence — first registration wins. The chat entries
        // (GGUF first, then ONNX) come first so that, for any
        // repoId the runtime hot path could load as text-generation, a display that
        // ever regresses to this map still lands the model in the Chat panel rather
        // than reporting it as an uninstallable "other". Embeddings — the one kind
        // the runtime never loads this way, and itself the most plausible collision
        // (an embedding-only cache entry scanning as causal-LM) — come last.
        foreach (var info in GgufModelRegistry.GetAllModels())
        {
            map.TryAdd(info.RepoId, ("chat", info.DisplayName));
        }

        foreach (var entry in GeneratorModelRegistry.Default.GetAvailableModels())
        {
            // ONNX chat entries are keyed by ModelId. A repo the GGUF registry already added keeps
            // its GGUF display name.
            map.TryAdd(entry.ModelId, ("chat", entry.DisplayName));
        }

        foreach (var model in RerankerModelRegistry.Default.GetAvailableModels())
        {
            map.TryAdd(model.Id, ("reranker", model.DisplayName));
        }

        foreach (var model in CaptionerModelRegistry.Default.GetAvailableModels())
        {
            map.TryAdd(model.RepoId, ("image", model.DisplayName));
        }

        foreach (var model in EmbedderModelRegistry.Default.GetAvailableModels())
        {
            // Embedders get no display name, so NameOf falls back to the repo's last path segment
            // for them.
            map.TryAdd(model.RepoId, ("search", null));
        }

        return map;
    });

    /// <summary>
    /// One cached model as the picker renders it. SHARED between <c>/local/models</c>
    /// (online) and <c>/local/models/offline</c> (the two had drifted into
    /// different JSON shapes, so the selector had to translate between them; the
    /// offline route now serves this same type).
    /// </summary>
    internal sealed record DownloadedModel(string Id, string Name, string Kind, long SizeBytes, bool InUse, bool OwnFiles);

    /// <summary>
    /// The downloaded catalog: every cached weight set that is one LMSupply KNOWS by
    /// its own name and that is big enough to be a real model — a repo whose
    /// weight file can't be found is a remnant of an abandoned download, which is
    /// exactly what "Clean Up" removes, so it must not be listed as installed.
    ///
    /// Keyed off <c>CacheManager.GetCachedModelsWithInfo</c>, NOT the
    /// alias-registry-driven <c>GetCachedModels</c> — which walks the same directories
    /// but keeps only the subset it maps back to a known alias, SILENTLY dropping a
    /// content-only cache dir the runtime loads fine via path fallback (
    /// any model absent from the resolver's built-in table). The bulk-download
    /// completion path counts completions from THIS same listing and its verify pass
    /// abandons the run if a download's resulting view isn't a strict superset — it
    /// can never be, against a listing missing the very models that were just
    /// downloaded, so every bulk run self-aborted before reporting progress at all.
    /// Same shape <c>/discover/cache</c> switched to, for the same reason.
    /// </summary>
    internal static IReadOnlyList<DownloadedModel> ListDownloaded(
        string cacheDir,
        IReadOnlySet<string> inUse,
        Func<string, long> sizeOf)
    {
        var downloaded = new List<DownloadedModel>();
        foreach (var m in LMSupply.Download.CacheManager.GetCachedModelsWithInfo(cacheDir))
        {
            var sizeBytes = sizeOf(m.RepoId);
            // 1 << 20 is 1,048,576 bytes (1 MiB). Anything smaller is skipped, including a size of
            // 0 or a negative value from sizeOf.
            if (sizeBytes < 1 << 20)
                continue;

            // The InUse check uses the set's own comparer, so with a set from InUse it ignores
            // case.
            downloaded.Add(new DownloadedModel(
                m.RepoId, NameOf(m.RepoId), KindOf(m.RepoId, m.DetectedType), sizeBytes, inUse.Contains(m.RepoId), m.HasOwnFiles));
        }

        // Largest first, with ties broken by name ignoring case. For example, "beta" and "Alpha"
        // of equal size list as Alpha, then beta.
        return [.. downloaded
            .OrderByDescending(m => m.SizeBytes)
            .ThenBy(m => m.Name, StringComparer.OrdinalIgnoreCase)];
    }

    /// <summary>
    /// Repo ids that back a resident session. The hot path may admit either a
    /// registry alias or a raw repo id, so both forms are recorded.
    /// </summary>
    internal static IReadOnlySet<string> InUse(string? chatModelPath, IEnumerable<(LoadedModelKind Kind, string ModelId)> loaded)
    {
        // Case-insensitive, so an alias and a repo id that differ only in case are recorded once.
        var repos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // The chat session loads off-registry when a fallback candidate is a raw
        // HuggingFace repo id rather than a resolvable alias. That repo's own
        // cache path is the ground truth — without this the view conceded "No
        // model is loaded" while the offline status line, which derives from the
        // same path, named the resident repo in the same settings panel.
        if (RepoOfPath(chatModelPath) is { } chatRepo)
            repos.Add(chatRepo);

        foreach (var (kind, modelId) in loaded)
        {
            // Blank ids are skipped rather than recorded as an empty repo.
            if (string.IsNullOrWhiteSpace(modelId))
                continue;

            // LMSupply's ModelManager keys its download state on LMSupply (GGUF)
            // repoIds — for a GGUF model the local hot path resolves a GGUF
            // repo (ModelBuilder.BuildGenerator), not an ONNX one. Mapping a GGUF
            // alias to its ONNX repoId left every GGUF chat model's
            // localPath/cachePath unset, so clients that match the cache by
            // cachePath (the Desktop's descendant match) could never mark a
            // Manager `gguf` row as in-use.
            var repo = kind switch
            {
                LoadedModelKind.Embedding => EmbedderModelRegistry.Default.TryResolveCatalog(modelId, out var emb, out _) ? emb.RepoId : null,
                LoadedModelKind.Reranker => RerankerModelRegistry.Default.TryResolveCatalog(modelId, out var rer, out _) ? rer.Id : null,
                LoadedModelKind.Captioner => CaptionerModelRegistry.Default.TryResolveCatalog(modelId, out var cap, out _) ? cap.RepoId : null,
                _ => null,
            };

            // When the lookup fails, or for any kind not listed above, the id is recorded exactly
            // as loaded.
            repos.Add(repo ?? modelId);
        }

        return repos;
    }

    /// <summary>
    /// The HuggingFace <c>org/repo</c> component a cache path is rooted at, or null
    /// when the path is not within an <c>models--org--repo/...</c> directory.
    /// </summary>
    internal static string? RepoOfPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return null;

        // Both separators are split so Windows and POSIX paths parse alike. Only the first
        // "models--" segment is considered: if it is malformed the result is null and later
        // segments are not examined.
        foreach (var segment in path.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries))
        {
            if (!segment.StartsWith("models--", StringComparison.Ordinal))
                continue;

            // For example, "models--org--repo" gives "org/repo" and "models--a--b--c" gives
            // "a/b/c". "models--org" has a single part and gives null.
            var parts = segment["models--".Length..].Split("--");
            return parts.Length < 2 ? null : parts[0] + "/" + string.Join("/", parts.Skip(1));
        }

        return null;
    }

    /// <summary>
    /// LMSupply generator ONNX repo for a logical chat alias, when registered. Kept for
    /// callers that genuinely need the ONNX repoId. The chat
    /// warmup administrative pull path used to consume this as its "technical repo"
    /// and throw for any GGUF alias; it now resolves the provider-EXACT GGUF
    /// repoId through <see cref="AdministrativeDownloadModels.ResolveRepoId"/> instead.
    /// </summary>
    internal static string? OnnxRepoOf(string? id) =>
        GeneratorModelRegistry.Default.TryResolveCatalog(id!, out var onnx, out _) ? onnx.ModelId : null;

    /// <summary>
    /// The catalog display name for a cached repo id — the same name LMSupply's own
    /// registry knows and the desktop catalog shows — falling back to the repo's last
    /// path segment for a model the catalog does not list.
    /// </summary>
    internal static string NameOf(string repoId)
        => s_catalog.Value.TryGetValue(repoId, out var entry) && entry.Name is { } name
            ? name
            : repoId[(repoId.LastIndexOf('/') + 1)..];

    /// <summary>
    /// The kind a cached repo id is managed under. The registries that LIST a weight
    /// set are authoritative — <c>DetectedModelType</c> stops at the ARCHITECTURE, and
    /// the Inspector's "Detected Type" reads that same field, so it also calls a
    /// <c>Gemma4</c> model a text generator; but <c>Gemma4ForConditionalGeneration</c>
    /// declares <c>AudioTokenId</c> and is on LMSupply's own multimodal auto-resolve
    /// path. LMSupply's registry documents <c>DetectedModelType</c> as "a generic hint
    /// — callers SHOULD prefer name-based heuristics"; the catalog that contains the
    /// repoId is the strongest such heuristic there is.
    /// </summary>
    internal static string KindOf(string repoId, ModelType detected)
        => s_catalog.Value.TryGetValue(repoId, out var entry)
            ? entry.Kind
            : KindOf(detected);

    /// <summary>
    /// This is used only when no catalog lists the repo. Kinds not matched here, including plain
    /// text generators, report "other".
    /// </summary>
    internal static string KindOf(ModelType type) => type switch
    {
        ModelType.Gguf => "chat",
        ModelType.Reranker => "reranker",
        ModelType.Captioner or ModelType.LlmCaptioner or ModelType.Segmentation or ModelType.DepthEstimation => "image",
        ModelType.Tts or ModelType.StyleTts => "speech",
        _ => "other",
    };
}
