// A small replacement of the LMSupply package, which no registry here serves: no model weights can be had here, so a "download" writes a stand-in file.
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using LMSupply.Caching;
using LMSupply.Download;
using LMSupply.Exceptions;

namespace LMSupply.Lifecycle;

/// <summary>What one kind of model needs on disk, and where it goes.</summary>
public interface IModelArtifacts
{
    /// <summary>generator, reranker, ocr, captioner, transcriber or diarization.</summary>
    string Kind { get; }

    string CacheDirectory { get; }

    /// <summary>The repository a model id or alias names; null when this kind does not know it.</summary>
    string? ResolveRepoId(string modelId);
}

public enum ModelState
{
    NotDownloaded,
    Downloading,

    /// <summary>On disk and loadable; <see cref="Cached"/>, <see cref="Available"/> and <see cref="Ready"/> are other names for it.</summary>
    Downloaded,
    Cached = Downloaded,
    Available = Downloaded,
    Ready = Downloaded,
}

public sealed record ModelStatus(string Kind, string ModelId, string? RepoId, ModelState State, DownloadProgress? Progress = null);

/// <summary>Status and downloads of the models of the kinds it is given artifacts for.</summary>
public sealed class ModelLifecycle
{
    private static readonly ConcurrentDictionary<string, DownloadProgress> InFlight = new(StringComparer.Ordinal);

    private readonly Dictionary<string, IModelArtifacts> _byKind = new(StringComparer.OrdinalIgnoreCase);

    public ModelLifecycle(IEnumerable<IModelArtifacts> artifacts)
    {
        ArgumentNullException.ThrowIfNull(artifacts);
        foreach (var a in artifacts)
        {
            _byKind.TryAdd(a.Kind, a);
        }
    }

    public Task<ModelStatus> GetStatusAsync(string kind, string modelId, CancellationToken cancellationToken = default)
    {
        var artifacts = ArtifactsFor(kind);
        var repo = artifacts.ResolveRepoId(modelId);
        if (repo is null)
        {
            return Task.FromResult(new ModelStatus(kind, modelId, null, ModelState.NotDownloaded));
        }
        if (InFlight.TryGetValue(Key(artifacts, repo), out var progress))
        {
            return Task.FromResult(new ModelStatus(kind, modelId, repo, ModelState.Downloading, progress));
        }
        var state = ModelCacheLayout.IsPresent(artifacts.CacheDirectory, repo) ? ModelState.Downloaded : ModelState.NotDownloaded;
        return Task.FromResult(new ModelStatus(kind, modelId, repo, state));
    }

    /// <summary>Downloads the model unless it is on disk, telling <paramref name="onStatus"/> each step.</summary>
    public async Task DownloadAsync(string kind, string modelId, Action<ModelStatus>? onStatus = null, CancellationToken cancellationToken = default)
    {
        var artifacts = ArtifactsFor(kind);
        var repo = artifacts.ResolveRepoId(modelId)
            ?? throw new ModelNotFoundException($"No {kind} model is known as '{modelId}'.");
        await RunAsync(artifacts, repo, p => onStatus?.Invoke(new ModelStatus(kind, modelId, repo, ModelState.Downloading, p)), cancellationToken)
            .ConfigureAwait(false);
        onStatus?.Invoke(new ModelStatus(kind, modelId, repo, ModelState.Downloaded));
    }

    /// <summary>
    /// Downloads the model unless it is on disk, reporting each raw step to <paramref name="progress"/> and
    /// yielding progress events (as often as <paramref name="tracker"/> finds them due), then one completion
    /// event. A stand-in needs no warming once it is on disk.
    /// </summary>
    public async IAsyncEnumerable<DownloadProgressEvent> DownloadAndWarmAsync(
        string kind,
        string modelId,
        IProgress<DownloadProgress>? progress = null,
        DownloadProgressTracker? tracker = null,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var artifacts = ArtifactsFor(kind);
        var repo = artifacts.ResolveRepoId(modelId)
            ?? throw new ModelNotFoundException($"No {kind} model is known as '{modelId}'.");
        var fromCache = ModelCacheLayout.IsPresent(artifacts.CacheDirectory, repo);
        var steps = new List<DownloadProgress>();
        await RunAsync(artifacts, repo, steps.Add, cancellationToken).ConfigureAwait(false);
        foreach (var step in steps)
        {
            progress?.Report(step);
            if (tracker is null || tracker.IsDue(step))
            {
                yield return DownloadProgressEvent.ForProgress(modelId, step);
            }
        }
        yield return DownloadProgressEvent.ForCompleted(modelId, fromCache);
    }

    private IModelArtifacts ArtifactsFor(string kind)
        => _byKind.TryGetValue(kind, out var artifacts)
            ? artifacts
            : throw new InvalidOperationException($"This model lifecycle was given no artifacts for '{kind}' models.");

    private static string Key(IModelArtifacts artifacts, string repo) => artifacts.CacheDirectory + "|" + repo;

    private static async Task RunAsync(IModelArtifacts artifacts, string repo, Action<DownloadProgress> report, CancellationToken ct)
    {
        if (ModelCacheLayout.IsPresent(artifacts.CacheDirectory, repo))
        {
            return;
        }
        var key = Key(artifacts, repo);
        var total = ModelCacheLayout.StandInBytes;
        DownloadProgress Step(long bytes) => new()
        {
            Phase = DownloadPhase.Downloading,
            Kind = DownloadKind.Download,
            FileName = ModelCacheLayout.StandInFileName,
            BytesDownloaded = bytes,
            TotalBytes = total,
            OverallBytesDownloaded = bytes,
            OverallTotalBytes = total,
        };
        if (!InFlight.TryAdd(key, Step(0)))
        {
            throw new ModelDownloadException($"'{repo}' is already being downloaded.");
        }
        try
        {
            report(Step(0));
            await Task.Yield();
            ct.ThrowIfCancellationRequested();
            ModelCacheLayout.WriteStandIn(artifacts.CacheDirectory, repo, artifacts.Kind);
            report(Step(total));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new ModelDownloadException($"'{repo}' could not be written to {artifacts.CacheDirectory}: {ex.Message}", ex);
        }
        finally
        {
            InFlight.TryRemove(key, out _);
        }
    }
}

/// <summary>Artifacts over a fixed catalog; ids it does not list are taken as repository ids when they look like one.</summary>
internal sealed class CatalogArtifacts(string kind, string? cacheDirectory, Func<string, string?> lookup) : IModelArtifacts
{
    public string Kind { get; } = kind;

    public string CacheDirectory { get; } = string.IsNullOrWhiteSpace(cacheDirectory) ? CacheManager.GetDefaultCacheDirectory() : cacheDirectory;

    public string? ResolveRepoId(string modelId)
        => string.IsNullOrWhiteSpace(modelId) ? null : lookup(modelId) ?? (modelId.Contains('/') ? modelId : null);
}
