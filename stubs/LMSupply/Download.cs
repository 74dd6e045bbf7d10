// A small replacement of the LMSupply package, which no registry here serves: the model cache as its stand-in downloads leave it.
using System.Diagnostics;
using System.Text.Json.Serialization;
using LMSupply.Caching;

namespace LMSupply.Download;

public enum ModelType
{
    Unknown,
    Gguf,
    Onnx,
    Embedder,
    Reranker,
    Captioner,
    LlmCaptioner,
    Ocr,
    Transcriber,
    Diarization,
    Segmentation,
    DepthEstimation,
    Tts,
    StyleTts,
}

/// <param name="HasOwnFiles">The folder holds files this library wrote (not another app's download).</param>
public sealed record CachedModelInfo(string RepoId, ModelType DetectedType, bool HasOwnFiles);

public static class CacheManager
{
    /// <summary><c>LMSUPPLY_CACHE_DIR</c> when set, else <c>LMSupply/models</c> under the local application data folder.</summary>
    public static string GetDefaultCacheDirectory()
        => Environment.GetEnvironmentVariable("LMSUPPLY_CACHE_DIR") is { Length: > 0 } dir
            ? dir
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LMSupply", "models");

    /// <summary>Size of everything under the cache, in MiB.</summary>
    public static long GetTotalCacheSize(string cacheDirectory)
        => Directory.Exists(cacheDirectory)
            ? new DirectoryInfo(cacheDirectory).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length) / (1024 * 1024)
            : 0;

    public static IReadOnlyList<string> GetSnapshotDirectories(string cacheDirectory, string modelId)
    {
        var snapshots = Path.Combine(ModelCacheLayout.RepoFolder(cacheDirectory, modelId), "snapshots");
        return Directory.Exists(snapshots) ? Directory.GetDirectories(snapshots) : [];
    }

    /// <summary>Deletes a model this library downloaded; false when it is absent or another app's.</summary>
    public static bool DeleteModel(string cacheDirectory, string modelId)
    {
        if (!ModelCacheLayout.IsPresent(cacheDirectory, modelId))
        {
            return false;
        }
        Directory.Delete(ModelCacheLayout.RepoFolder(cacheDirectory, modelId), recursive: true);
        return true;
    }

    public static IReadOnlyList<CachedModelInfo> GetCachedModelsWithInfo(string cacheDirectory)
    {
        if (!Directory.Exists(cacheDirectory))
        {
            return [];
        }
        var models = new List<CachedModelInfo>();
        foreach (var folder in Directory.EnumerateDirectories(cacheDirectory, "models--*"))
        {
            var parts = Path.GetFileName(folder)["models--".Length..].Split("--");
            if (parts.Length < 2)
            {
                continue;
            }
            var repo = string.Join('/', parts);
            var kind = ModelCacheLayout.KindOf(cacheDirectory, repo);
            models.Add(new CachedModelInfo(repo, TypeOf(kind), kind is not null));
        }
        return models;
    }

    private static ModelType TypeOf(string? kind) => kind switch
    {
        "generator" => ModelType.Gguf,
        "reranker" => ModelType.Reranker,
        "captioner" => ModelType.Captioner,
        "ocr" => ModelType.Ocr,
        "transcriber" => ModelType.Transcriber,
        "diarization" => ModelType.Diarization,
        _ => ModelType.Unknown,
    };
}

/// <summary>One event of a download stream, shaped for the wire (<c>type</c> Progress, Complete or Error).</summary>
public sealed record DownloadProgressEvent(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("modelId")] string ModelId,
    [property: JsonPropertyName("progress")] double Progress,
    [property: JsonPropertyName("fileName")] string? FileName = null,
    [property: JsonPropertyName("bytesDownloaded")] long? BytesDownloaded = null,
    [property: JsonPropertyName("totalBytes")] long? TotalBytes = null,
    [property: JsonPropertyName("fromCache")] bool? FromCache = null,
    [property: JsonPropertyName("message")] string? Message = null)
{
    [JsonIgnore]
    public bool IsTerminal => Type is "Complete" or "Error";

    public static DownloadProgressEvent ForProgress(string modelId, DownloadProgress p)
    {
        var bytes = p.OverallBytesDownloaded ?? p.BytesDownloaded;
        var total = p.OverallTotalBytes ?? p.TotalBytes;
        return new("Progress", modelId, total > 0 ? Math.Round(bytes * 100.0 / total, 1) : 0, p.FileName, bytes, total);
    }

    public static DownloadProgressEvent ForCompleted(string modelId, bool fromCache)
        => new("Complete", modelId, 100, FromCache: fromCache);

    public static DownloadProgressEvent ForError(string modelId, string message)
        => new("Error", modelId, 0, Message: message);
}

/// <summary>
/// Follows a download's raw progress (<see cref="Update"/>, observed through <see cref="Updated"/>) and decides
/// when a progress event is due: every <c>percentStep</c> percent, or after <c>intervalMs</c>.
/// </summary>
public sealed class DownloadProgressTracker(int percentStep, int intervalMs) : IDisposable
{
    private readonly Lock _gate = new();
    private readonly Stopwatch _clock = new();
    private double _lastPercent = double.NegativeInfinity;
    private TimeSpan _lastAt;

    public event Action<DownloadProgress>? Updated;

    public DownloadProgress? Latest { get; private set; }

    public void Start() => _clock.Start();

    public void Update(DownloadProgress progress)
    {
        Latest = progress;
        Updated?.Invoke(progress);
    }

    public bool IsDue(DownloadProgress progress)
    {
        var total = progress.OverallTotalBytes ?? progress.TotalBytes;
        var percent = total > 0 ? (progress.OverallBytesDownloaded ?? progress.BytesDownloaded) * 100.0 / total : 0;
        lock (_gate)
        {
            var now = _clock.Elapsed;
            if (percent >= 100 || percent - _lastPercent >= percentStep || (now - _lastAt).TotalMilliseconds >= intervalMs)
            {
                _lastPercent = percent;
                _lastAt = now;
                return true;
            }
            return false;
        }
    }

    public void Dispose()
    {
        _clock.Stop();
        Updated = null;
    }
}
