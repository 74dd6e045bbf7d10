using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace DalraDex.Rag.Services;

/// <summary>
/// Detects an embedder-substitution recovery, forces the one-time re-index it
/// implies, and records the evidence so every later identity resolution gives
/// the same answer.
/// </summary>
/// <remarks>
/// <para><b>Why the verdict is recorded here.</b> The substituted state is
/// derivable from the cache, which configuration cleaning or staging can erase.
/// The marker is written once and honoured forever.</para>
/// </remarks>
internal static partial class EmbedderSubstitutionEvidence
{
    /// <summary>
    /// The marker lives under FilerPaths.Home rather than the model cache, so cleaning the cache
    /// cannot erase a recorded verdict.
    /// </summary>
    const string RecoveryMarkerFile = "embedder-substitution-recovery.json";

    /// <summary>
    /// File name markers that select an alternative ONNX build.
    /// </summary>
    static readonly string[] NonDefaultBuildMarkers =
    [
        "qint8", "int8", "uint8", "_q8", "quantized", // 8-bit
        "int4", "_q4", "bnb4", "q4f16", "4bit",
        "fp16", "float16",
    ];

    /// <summary>
    /// Where the one-shot verdict is recorded for this installation.
    /// </summary>
    static string MarkerPath => Path.Combine(FilerPaths.Home, RecoveryMarkerFile);

    /// <summary>
    /// True when this installation's existing vectors were produced by an
    /// embedder the configuration does not declare, and a one-time re-index is
    /// therefore required.
    /// </summary>
    /// <remarks>
    /// <para><b>No operator input.</b> The substitution signal comes from the
    /// cache (the set of <em>other</em> ONNX builds) and from the recorded
    /// verdict.</para>
    /// <para><b>Order matters.</b> The marker is consulted before the cache, and a
    /// present marker short-circuits: once recovery has been recorded, the
    /// identity it selected must not be able to deselect itself by deleting a
    /// sibling build.</para>
    /// </remarks>
    /// <param name="configuredModel">The embedding model the configuration declares.</param>
    /// <param name="logger">Optional logger; evidence-free runs emit nothing above Debug.</param>
    /// <param name="cacheRoot">
    /// Model cache root to inspect. Defaults to LMSupply's default; injectable so
    /// the probe is testable without touching the real cache.
    /// </param>
    /// <returns>True if the install carries substitution evidence.</returns>
    public static bool IsAffected(string configuredModel, ILogger? logger = null, string? cacheRoot = null)
    {
        // Any probe failure lands in the catch below and yields false, so an unreadable cache
        // never forces a re-index.
        try
        {
            // The recorded model is only logged, never compared with configuredModel, so a
            // recorded verdict still holds after the configured model changes.
            if (TryReadMarker(out string markedFor))
            {
                if (logger is not null)
                    LogVerdictFromMarker(logger, markedFor);
                return true;
            }

            // A configured name that already carries a build marker (for example one containing
            // "int8") is never judged from sibling builds. This check runs after the marker so a
            // recorded verdict still wins.
            if (NamesANonDefaultBuild(configuredModel))
                return false;

            var evidence = FindNonDefaultBuilds(configuredModel, logger, cacheRoot
                ?? LMSupply.Download.CacheManager.GetDefaultCacheDirectory());
            if (evidence.Count == 0)
                return false;

            if (logger is not null)
                LogEvidenceFound(logger, configuredModel, string.Join(", ", evidence));

            // A failed write is logged and swallowed, so true is still returned for this process
            // and the cache is probed again next start.
            WriteMarker(configuredModel, evidence, logger);
            return true;
        }
        catch (Exception ex)
        {
            if (logger is not null)
                LogProbeFailed(logger, ex);
            return false;
        }
    }

    /// <summary>
    /// Clears the recorded verdict.
    /// </summary>
    public static void ClearMarker()
    {
        try
        {
            if (File.Exists(MarkerPath))
                File.Delete(MarkerPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Best effort; a stale marker errs toward re-indexing, never toward silence.
        }
    }

    // ---- Evidence probes --------------------------------------------------

    static bool NamesANonDefaultBuild(string configuredModel)
        => !string.IsNullOrWhiteSpace(configuredModel) && HasNonDefaultMarker(configuredModel);

    /// <summary>
    /// ONNX file names in the model's cache that name a non-default build, distinct
    /// and in enumeration order. Empty when the cache holds only the declared build
    /// or the model has never been downloaded.
    /// </summary>
    static List<string> FindNonDefaultBuilds(string configuredModel, ILogger? logger, string cacheRoot)
    {
        // A missing cache root means nothing was ever downloaded, which is not evidence.
        if (!Directory.Exists(cacheRoot))
        {
            if (logger is not null)
                LogNoSnapshots(logger, cacheRoot);
            return [];
        }

        // HuggingFace caches each repo as models--{owner}--{repo}.
        string suffix = "--" + configuredModel.Replace("/", "--", StringComparison.Ordinal);
        // "owner/repo" becomes suffix "--owner--repo", matched case-insensitively. The first
        // matching directory is used.
        string? repoDir = Directory.EnumerateDirectories(cacheRoot, "models--*", SearchOption.TopDirectoryOnly)
            .FirstOrDefault(d => Path.GetFileName(d).EndsWith(suffix, StringComparison.OrdinalIgnoreCase));
        string? snapshots = repoDir is null ? null : Path.Combine(repoDir, "snapshots");
        if (snapshots is null || !Directory.Exists(snapshots))
        {
            if (logger is not null)
                LogNoSnapshots(logger, snapshots ?? cacheRoot);
            return [];
        }

        // All snapshot revisions are searched recursively. Names are de-duplicated
        // case-insensitively, so "model_int8.onnx" in two snapshots is listed once.
        return Directory.EnumerateFiles(snapshots, "*.onnx", SearchOption.AllDirectories)
            .Select(Path.GetFileName)
            .Where(name => name is not null && HasNonDefaultMarker(name!))
            .Select(name => name!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// This is a case-insensitive substring test: "model_quantized.onnx" matches, while a plain
    /// "model.onnx" matches nothing.
    /// </summary>
    static bool HasNonDefaultMarker(string name)
        => NonDefaultBuildMarkers.Any(m => name.Contains(m, StringComparison.OrdinalIgnoreCase));

    // ---- Marker (the one-shot verdict) ------------------------------------

    static bool TryReadMarker(out string markedFor)
    {
        // markedFor stays empty on every path that returns false.
        markedFor = string.Empty;
        try
        {
            string? json = DesktopHost.Files.AtomicFile.ReadAllTextSharedIfExists(MarkerPath);
            if (json is null)
                return false;
            using var doc = JsonDocument.Parse(json);
            // A marker without a "model" property still counts as present, and its presence alone
            // is the verdict.
            markedFor = doc.RootElement.TryGetProperty("model", out var m)
                ? m.GetString() ?? string.Empty
                : string.Empty;
            return true;
        }
        catch (JsonException)
        {
            // A torn or hand-edited marker is treated as absent: re-deriving from
            // the cache is then the only safe course.
            return false;
        }
    }

    static void WriteMarker(string configuredModel, IReadOnlyCollection<string> siblings, ILogger? logger)
    {
        try
        {
            Directory.CreateDirectory(FilerPaths.Home);
            // Only "model" is read back. The other fields are kept for diagnosis.
            string json = JsonSerializer.Serialize(new
            {
                v = 1,
                model = configuredModel,
                at = DateTimeOffset.UtcNow,
                siblings,
                note = "Written once, honoured forever: this feeds the vector-collection " +
                       "fingerprint, so re-deriving it from a cache that may later be cleaned " +
                       "would orphan the vectors this verdict caused to be rebuilt. See " +
                       "EmbedderSubstitutionEvidence.",
            });
            DesktopHost.Files.AtomicFile.WriteAllText(MarkerPath, json);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            if (logger is not null)
                LogMarkerWriteFailed(logger, ex);
        }
    }

    // ---- LoggerMessage boilerplate ----------------------------------------

    [LoggerMessage(EventId = 7301, Level = LogLevel.Warning,
        Message = "Embedder substitution evidence found for '{Model}' — non-default builds present in the cache: {Siblings}. " +
                  "This install's existing vectors may have been produced by a model it did not declare; " +
                  "moving it to a recovery fingerprint, which forces a one-time re-index.")]
    static partial void LogEvidenceFound(ILogger logger, string model, string siblings);

    [LoggerMessage(EventId = 7302, Level = LogLevel.Information,
        Message = "Embedder substitution recovery is already recorded for '{Model}' — honouring the stored verdict without re-probing the cache.")]
    static partial void LogVerdictFromMarker(ILogger logger, string model);

    /// <summary>
    /// This stays at Debug so that runs without evidence emit nothing above Debug.
    /// </summary>
    [LoggerMessage(EventId = 7303, Level = LogLevel.Debug,
        Message = "No cached snapshots at '{Path}' — no substitution evidence to read.")]
    static partial void LogNoSnapshots(ILogger logger, string path);

    [LoggerMessage(EventId = 7304, Level = LogLevel.Warning,
        Message = "Could not write the embedder substitution marker; the verdict holds for this process but will be re-derived next start.")]
    static partial void LogMarkerWriteFailed(ILogger logger, Exception ex);

    [LoggerMessage(EventId = 7305, Level = LogLevel.Warning,
        Message = "Embedder substitution probe failed; treating this install as unaffected rather than forcing a re-index on an unreadable cache.")]
    static partial void LogProbeFailed(ILogger logger, Exception ex);
}
