using DalraDex.Rag.Media.Worker;
using DalraDex.Rag.Services;
using LMSupply;
using LMSupply.Lifecycle;
using LMSupply.Transcriber;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace DalraDex.Rag.Media;

/// <summary>
/// Speech-to-text for the library, behind a process boundary.
///
/// The Whisper model and the speaker diarizer are not loaded into the search process; they are
/// loaded by a worker process that the service can stop and restart.
/// </summary>
public sealed partial class TranscriptionService : IAsyncDisposable
{
    /// <summary>How long a download-size question may wait for its answer.</summary>
    internal System.TimeSpan QuestionTimeout { get; init; } = DownloadQuestions.DefaultTimeout;

    /// <summary>The query that reports the download size for a set of transcriber options.</summary>
    internal System.Func<LMSupply.Transcriber.TranscriberOptions, System.Threading.CancellationToken, System.Threading.Tasks.Task<long>> DownloadSizeQuery { get; init; } = LMSupply.Transcriber.LocalTranscriber.GetDownloadSizeBytesAsync;

    /// <summary>
    /// This is the largest speaker hint passed on. TranscribeAsync drops anything outside 1 to 50.
    /// </summary>
    public const int MaxSpeakerHint = 50;

    private readonly MediaRuntimeOptions _options;
    private readonly MediaWorkerClient _worker;
    private readonly ILogger<TranscriptionService> _logger;
    /// <summary>
    /// Volatile because State and DownloadProgressPercent read it from threads other than the one
    /// installing or loading. The default value means nothing has happened yet.
    /// </summary>
    private volatile MediaRuntimeState _state;

    /// <summary>
    /// This serialises installs and loads, so two callers never download or load at once. It is
    /// always released in finally, so a failed step does not block later calls.
    /// </summary>
    private readonly System.Threading.SemaphoreSlim _loadLock = new(1, 1);
    private readonly RememberedDownloadSizes _modelSizes = new();
    /// <summary>
    /// These are written by the progress callback and read through Interlocked, so a 64-bit value
    /// is never read half-written.
    /// </summary>
    private long _bytesDownloaded;
    private long _totalBytes;
    private readonly TimeProvider _clock;
    private readonly ModelLifecycle _lifecycle;

    public TranscriptionService(IOptions<MediaRuntimeOptions> options, MediaWorkerClient worker, ILogger<TranscriptionService> logger, TimeProvider? clock = null, ModelLifecycle? lifecycle = null)
    {
        _options = options.Value;
        _worker = worker;
        _logger = logger;
        _clock = clock ?? TimeProvider.System;
        // Without an injected lifecycle, it is built from Providers, so status checks and
        // downloads share the same options.
        _lifecycle = lifecycle ?? new ModelLifecycle(Providers(_options));
    }

    /// <summary>
    /// The two artifacts this service manages, built from the same options the downloads use:
    /// the transcriber and the speaker diarizer.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<IModelArtifacts> Providers(MediaRuntimeOptions options) =>
        [
            new TranscriberArtifacts(DownloadOptionsFor(options, withSpeakers: false)),
            new DiarizationArtifacts(DownloadOptionsFor(options, withSpeakers: true)),
        ];

    /// <summary>
    /// The runtime state. While nothing has happened yet, a model that is already cached is
    /// reported as <see cref="MediaRuntimeState.Installed"/>.
    /// </summary>
    public MediaRuntimeState State => _state != default(MediaRuntimeState) || !IsModelCached ? _state : MediaRuntimeState.Installed;

    /// <summary>
    /// The status query is waited on synchronously, so each read of State can block the caller.
    /// </summary>
    public bool IsModelCached
    {
        get
        {
            try
            {
                // The lifecycle's status decides whether the model is installed.
                return _lifecycle.GetStatusAsync("transcriber", _options.WhisperModel).GetAwaiter().GetResult().State == ModelState.Ready;
            }
            catch (Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException or ArgumentException)
            {
                // A cache directory that cannot be probed right now is a filesystem failure, not a
                // programming defect — anything else must still surface, so this is not a blanket catch.
                LogCacheProbeFailed(_logger, ex);
                // A failed probe reads as not cached, so an install will attempt the download.
                return false;
            }
        }
    }

    /// <summary>
    /// Unlike IsModelCached, this does not catch ArgumentException; it propagates to the caller.
    /// </summary>
    public async Task<bool> IsSpeakerModelCachedAsync(CancellationToken cancellationToken)
    {
        try
        {
            return (await _lifecycle.GetStatusAsync("diarization", "default", cancellationToken).ConfigureAwait(false)).State == ModelState.Ready;
        }
        catch (Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException)
        {
            // A cache the lifecycle could not inspect is reported as "not downloaded" rather than a crash.
            LogCacheProbeFailed(_logger, ex);
            return false;
        }
    }

    /// <summary>The diarization download's own size.</summary>
    public static long SpeakerModelDownloadBytes => LocalTranscriber.DiarizationDownloadSizeBytes;

    /// <summary>
    /// The download size for the configured Whisper model, or null when it is not yet
    /// knowable. Answers are remembered per model.
    /// </summary>
    public Task<long?> ModelDownloadBytesAsync(CancellationToken cancellationToken)
    {
        // These are the same options the transcriber download uses, so the size reported matches
        // what the download fetches.
        var options = DownloadOptionsFor(_options, withSpeakers: false);
        // Answers are keyed by model name, so changing WhisperModel asks again, while repeat calls
        // for the same model reuse the remembered answer.
        return _modelSizes.AskAsync(_options.WhisperModel, ct => DownloadSizeQuery(options, ct), _clock, QuestionTimeout, ex =>
        {
            // A failed size query is logged so that it stays visible.
            LogDownloadSizeUnavailable(_logger, _options.WhisperModel, ex);
        }, cancellationToken);
    }

    /// <summary>The worker's load parameters for the configured model.</summary>
    private MediaWorkerProtocol.LoadParams LoadFor(bool preloadDiarization) => new(_options.WhisperModel, _options.ResolveModelCacheDirectory(), _options.WhisperQuantizationHint, ParseExecutionProvider(_options.WhisperExecutionProvider)?.ToString(), preloadDiarization);

    /// <summary>
    /// Worker protocol params → <c>TranscriberOptions</c>. Loading never downloads.
    /// </summary>
    internal static LMSupply.Transcriber.TranscriberOptions TranscriberOptionsFor(MediaWorkerProtocol.LoadParams p)
    {
        // DisableAutoDownload makes a missing model fail the load instead of starting a download
        // nobody agreed to.
        var options = new LMSupply.Transcriber.TranscriberOptions
        {
            ModelId = p.ModelId,
            CacheDirectory = p.CacheDirectory,
            QuantizationHint = p.QuantizationHint,
            DisableAutoDownload = true,
            PreloadDiarization = p.PreloadDiarization,
        };
        // The library default stays unless a provider is configured.
        if (ParseExecutionProvider(p.Provider) is { } provider)
        {
            options.Provider = provider;
        }
        return options;
    }

    internal static LMSupply.Transcriber.TranscriberOptions DownloadOptionsFor(MediaRuntimeOptions media, bool withSpeakers)
    {
        var options = new LMSupply.Transcriber.TranscriberOptions
        {
            ModelId = media.WhisperModel,
            CacheDirectory = media.ResolveModelCacheDirectory(),
            QuantizationHint = media.WhisperQuantizationHint,
            PreloadDiarization = withSpeakers,
            // No DisableAutoDownload here: this value is USED for the download, and the switch would cancel it.
        };
        if (ParseExecutionProvider(media.WhisperExecutionProvider) is { } provider)
        {
            options.Provider = provider;
        }
        return options;
    }

    public string? LastError { get; private set; }

    /// <summary>
    /// Percentage of the model download completed, or null when not downloading or when the
    /// size is unknown.
    /// </summary>
    public double? DownloadProgressPercent
    {
        get
        {
            var total = Interlocked.Read(ref _totalBytes);
            var done = Interlocked.Read(ref _bytesDownloaded);
            // For example, 250 MB of 1,000 MB gives 25. Outside Downloading, or with a total still
            // 0 before the first report, the result is null rather than a division by zero.
            return _state == MediaRuntimeState.Downloading && total > 0 ? done / (double)total * 100 : null;
        }
    }

    /// <summary>
    /// Downloads whichever model is missing, then loads the worker with the diarizer.
    /// </summary>
    public async Task InstallAsync(CancellationToken cancellationToken)
    {
        // This skips the lock only when a worker is loaded and the diarizer is on disk. A worker
        // loaded by EnsureLoadedAsync without the speaker model still goes through the install.
        if (_worker.IsLoaded && await IsSpeakerModelCachedAsync(cancellationToken).ConfigureAwait(false))
        {
            return; // The model is already in the worker, and both downloads exist.
        }
        await _loadLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The download comes first because loading sets DisableAutoDownload, so the files must
            // exist before LoadCoreAsync.
            await DownloadAsync(cancellationToken).ConfigureAwait(false);
            // A worker that was serving while the download ran is restarted before the reload.
            if (_worker.IsLoaded)
            {
                await _worker.RestartAsync(cancellationToken).ConfigureAwait(false);
            }
            // The diarizer is preloaded here, while EnsureLoadedAsync loads without it.
            await LoadCoreAsync(preloadDiarization: true, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _loadLock.Release();
        }
    }

    /// <summary>Loads the worker if it is not loaded yet.</summary>
    public async Task EnsureLoadedAsync(CancellationToken cancellationToken)
    {
        if (_worker.IsLoaded)
        {
            return;
        }
        await _loadLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // This is checked again under the lock, because another caller may have finished a
            // load while this one waited.
            if (_worker.IsLoaded)
            {
                return; // Lost the race; the other caller did the work.
            }
            await LoadCoreAsync(preloadDiarization: false, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _loadLock.Release();
        }
    }

    /// <summary>Downloads whichever of the two models is not yet cached.</summary>
    private async Task DownloadAsync(CancellationToken cancellationToken)
    {
        _state = MediaRuntimeState.Downloading;
        LastError = null;
        try
        {
            // Each model is checked on its own, so an install that lacks only the diarizer
            // downloads only that.
            if (!IsModelCached)
            {
                await ConsentedModelDownload.RunAsync(_lifecycle, "transcriber", _options.WhisperModel, status =>
                {
                    if (status.Progress is not null)
                    {
                        OnDownloadProgress(status.Progress);
                    }
                }, cancellationToken).ConfigureAwait(false);
            }
            if (!await IsSpeakerModelCachedAsync(cancellationToken).ConfigureAwait(false))
            {
                await ConsentedModelDownload.RunAsync(_lifecycle, "diarization", "default", status =>
                {
                    if (status.Progress is not null)
                    {
                        OnDownloadProgress(status.Progress);
                    }
                }, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // A cancel returns the state to NotInstalled rather than Failed and leaves LastError
            // cleared.
            _state = MediaRuntimeState.NotInstalled;
            throw;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A cancelled download is not a failure to report.
            _state = MediaRuntimeState.Failed;
            LastError = ex.Message;
            LogLoadFailed(_logger, _options.WhisperModel, ex);
            throw;
        }
        finally
        {
            // Progress is reset once the download ends, so a later install does not start at 100%.
            Interlocked.Exchange(ref _totalBytes, 0L);
            Interlocked.Exchange(ref _bytesDownloaded, 0L);
        }
    }

    /// <summary>The single sink for both models' download progress.</summary>
    private void OnDownloadProgress(DownloadProgress p)
    {
        // Only the Downloading phase updates the counters; other phases leave the last figures in
        // place.
        if (p.Phase != DownloadPhase.Downloading)
        {
            return;
        }
        // Overall figures win when present, so a multi-file download shows one running percentage
        // instead of restarting per file.
        Interlocked.Exchange(ref _bytesDownloaded, p.OverallBytesDownloaded ?? p.BytesDownloaded);
        Interlocked.Exchange(ref _totalBytes, p.OverallTotalBytes ?? p.TotalBytes);
    }

    private async Task LoadCoreAsync(bool preloadDiarization, CancellationToken cancellationToken)
    {
        _state = MediaRuntimeState.Downloading;
        LastError = null;
        try
        {
            var param = LoadFor(preloadDiarization);
            LogLoading(_logger, param.ModelId, param.Provider ?? "Auto");
            var result = await _worker.LoadAsync(param, cancellationToken).ConfigureAwait(false);
            _state = MediaRuntimeState.Installed;
            // A missing Pid is logged as 0.
            LogLoaded(_logger, result.ModelId, result.IsGpuActive, result.Providers, _worker.Pid ?? 0);
        }
        catch (OperationCanceledException)
        {
            _state = MediaRuntimeState.NotInstalled;
            throw;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _state = MediaRuntimeState.Failed;
            LastError = ex.Message;
            LogLoadFailed(_logger, _options.WhisperModel, ex);
            throw;
        }
    }

    /// <summary>
    /// Loads the worker if needed, then transcribes <paramref name="filePath"/>.
    /// A worker crash leads to one restart and one retry; a second crash propagates.
    ///
    /// <paramref name="maxSpeakers"/> is a hint, passed on only when it lies between 1 and
    /// <see cref="MaxSpeakerHint"/>; otherwise the diarizer picks the count itself.
    /// </summary>
    public async Task<LMSupply.Transcriber.TranscriptionResult> TranscribeAsync(string filePath, int? maxSpeakers, CancellationToken cancellationToken)
    {
        await EnsureLoadedAsync(cancellationToken).ConfigureAwait(false);
        // Decided per job rather than captured at load: the speaker model can be removed after
        // the worker already loaded.
        var diarize = await IsSpeakerModelCachedAsync(cancellationToken).ConfigureAwait(false);
        // A hint of 3 is passed on as 3, while 0, -1 and 51 all become null.
        var speakers = maxSpeakers is >= 1 and <= MaxSpeakerHint ? maxSpeakers : (int?)null;
        try
        {
            var result = await _worker.TranscribeAsync(filePath, wordTimestamps: true, diarize, speakers, cancellationToken).ConfigureAwait(false);
            return result;
        }
        catch (MediaWorkerCrashedException ex)
        {
            // One restart, then one retry. The second crash on the same file is reported as a
            // failure instead of looping.
            LogRetryAfterCrash(_logger, ex, filePath);
            // The crash already cleared the client's loaded flag, so EnsureLoadedAsync loads the
            // model into the replacement process.
            await _worker.RestartAsync(cancellationToken).ConfigureAwait(false);
            // The retry reuses the diarize decision and speaker hint from the first attempt.
            await EnsureLoadedAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                return await _worker.TranscribeAsync(filePath, wordTimestamps: true, diarize, speakers, cancellationToken).ConfigureAwait(false);
            }
            catch (MediaWorkerCrashedException ex2)
            {
                // Only a second crash marks the service Failed. A retry that succeeds leaves the
                // state as it was.
                _state = MediaRuntimeState.Failed;
                LastError = ex2.Message;
                LogCrashedTwice(_logger, ex2, filePath);
                throw;
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        // CancellationToken.None keeps disposal from stopping the worker only part-way; the lock
        // is disposed only after the stop completes.
        await _worker.StopAsync(System.Threading.CancellationToken.None).ConfigureAwait(false);
        _loadLock.Dispose();
    }

    /// <summary>
    /// The configured value, or null for "let LMSupply pick": an unset or unparseable setting must
    /// not masquerade as a choice.
    /// </summary>
    internal static ExecutionProvider? ParseExecutionProvider(string? executionProvider)
        => string.IsNullOrWhiteSpace(executionProvider)
           || !Enum.TryParse<ExecutionProvider>(executionProvider, ignoreCase: true, out var provider) ? null : provider;

    [LoggerMessage(Level = LogLevel.Information, Message = "Loading whisper model in the media worker: {Model} (requested execution provider: {Provider})", SkipEnabledCheck = true)]
    private static partial void LogLoading(ILogger logger, string model, string provider);

    [LoggerMessage(Level = LogLevel.Information, Message = "Whisper model loaded in the media worker: {Model} (GPU: {Gpu}, providers: {Providers}, pid {Pid})", SkipEnabledCheck = true)]
    private static partial void LogLoaded(ILogger logger, string model, bool gpu, string providers, int pid);

    [LoggerMessage(Level = LogLevel.Error, Message = "Whisper model load failed: {Model}", SkipEnabledCheck = true)]
    private static partial void LogLoadFailed(ILogger logger, string model, Exception ex);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Whisper download size for {Model} is not available; the install dialog names no figure for it", SkipEnabledCheck = true)]
    private static partial void LogDownloadSizeUnavailable(ILogger logger, string model, Exception ex);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Whisper model cache probe failed; reporting not-installed", SkipEnabledCheck = true)]
    private static partial void LogCacheProbeFailed(ILogger logger, Exception ex);

    [LoggerMessage(Level = LogLevel.Warning, Message = "MEDIA-WORKER: the worker died transcribing {Path}; replacing it and trying once more", SkipEnabledCheck = true)]
    private static partial void LogRetryAfterCrash(ILogger logger, Exception ex, string path);

    [LoggerMessage(Level = LogLevel.Error, Message = "MEDIA-WORKER: the worker died again transcribing {Path}; giving up on this input", SkipEnabledCheck = true)]
    private static partial void LogCrashedTwice(ILogger logger, Exception ex, string path);
}
