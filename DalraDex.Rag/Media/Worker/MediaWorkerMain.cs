using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using DalraDex.Rag.Processes;
using LMSupply;
using LMSupply.Transcriber;
using Microsoft.Extensions.Logging;

namespace DalraDex.Rag.Media.Worker;

/// <summary>
/// The body of the media-worker process: the JSON-RPC method handlers
/// wired onto the wire transport, a thin wrapper around the LMSupply Transcriber. One loaded model;
/// a second load disposes the previous one first.
///
/// <para><b>Cooperative cancellation.</b> Each transcribe passes its own
/// <see cref="CancellationToken"/> into <see cref="ITranscriberModel.TranscribeAsync"/>; the in-model
/// cancellation checkpoints (between chunks / in VAD) surface it as a cancelled
/// <c>-32011</c> response. There is deliberately no hard kill here — a process kill is the host
/// supervisor's policy decision, keeping process management out of this layer.</para>
/// </summary>
public sealed partial class MediaWorkerMain : IDisposable
{
    private readonly ModelLoader _loadModel;
    private readonly ILogger _logger;
    private ITranscriberModel? _model;
    private readonly SemaphoreSlim _loadLock = new(1, 1);
    /// <summary>
    /// Maps a requestId to the token source of its running transcribe. Keys are ordinal, so ids
    /// that differ only in case are separate entries.
    /// </summary>
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _inFlight =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Cancels that arrived before their transcribe registered itself (the host's in-band cancel vs
    /// the worker's sequential read loop — a cancel can win the race to <see cref="HandleAsync"/>).
    /// Remembered so the transcribe cancels on arrival instead of hanging uncancellable.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime> _cancelledBeforeStart =
        new(StringComparer.Ordinal);

    /// <summary>
    /// An early cancel older than this is dropped on the next unmatched cancel. A transcribe that
    /// arrives later than that runs uncancelled.
    /// </summary>
    private static readonly TimeSpan EarlyCancelMemory = TimeSpan.FromMinutes(2);

    public MediaWorkerMain(ModelLoader loadModel, ILogger logger) => (_loadModel, _logger) = (loadModel, logger);

    public delegate Task<ITranscriberModel> ModelLoader(TranscriberOptions options, CancellationToken ct);

    /// <summary>
    /// Matches the flag exactly, case-sensitively, at any position in args.
    /// </summary>
    public static bool IsWorkerInvocation(string[] args)
        => Array.Exists(args, a => string.Equals(a, "--media-worker", StringComparison.Ordinal));

    /// <summary>
    /// Serve the worker loop on stdio until the host closes the pipe (or cancels). Returns the exit code.
    /// </summary>
    public async Task<int> RunAsync(Stream input, Stream output, CancellationToken ct)
    {
        await using var wire = new JsonRpcStdioClient(input, output, _logger, "the host", true);
        wire.RequestHandler = HandleAsync;
        wire.NotificationReceived += OnNotification;
        LogStarted(_logger, Environment.ProcessId);
        try
        {
            // Only a cancellation of ct is absorbed here. Any other fault of Completion propagates
            // and skips the unload below.
            await wire.Completion.WaitAsync(ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            LogStopping(_logger, "cancelled");
        }

        // Runs on both the cancelled and the pipe-closed path, so a loaded model is disposed
        // before returning 0.
        await UnloadAsync();
        LogStopping(_logger, "host closed the pipe");
        return 0;
    }

    /// <summary>
    /// The host's in-band cancellation. The cancel reader task calls this directly — it must
    /// NOT queue behind the transcribe it's supposed to cancel, which is the whole point of the
    /// out-of-band path. A cancel for an unknown <c>requestId</c> (the transcribe already finished, or
    /// the request never ran) is a no-op.
    /// </summary>
    private void OnNotification(string method, JsonNode? @params)
    {
        if (method != "cancel")
        {
            return;
        }

        // A null params payload makes the cancel a silent no-op.
        var p = @params?.Deserialize<MediaWorkerProtocol.CancelParams>(JsonRpcStdioClient.JsonOptions);
        if (p is null)
        {
            return;
        }

        if (_inFlight.TryGetValue(p.RequestId, out var cts))
        {
            LogCancelRequested(_logger, p.RequestId);
            cts.Cancel();
        }
        else
        {
            // The cancel beat the transcribe to the wire: remember it briefly so the
            // transcribe cancels the moment it registers.
            var now = DateTime.UtcNow;
            // Stale entries are swept only here, on an unmatched cancel. ToList snapshots the keys
            // before removal.
            foreach (var stale in _cancelledBeforeStart.Where(e => now - e.Value > EarlyCancelMemory).Select(e => e.Key).ToList())
            {
                _cancelledBeforeStart.TryRemove(stale, out _);
            }

            // The indexer overwrites, so a repeated early cancel for the same id refreshes its
            // timestamp.
            _cancelledBeforeStart[p.RequestId] = now;
            // The transcribe may have registered between the TryGetValue above and this store.
            if (_inFlight.TryGetValue(p.RequestId, out var racer))
            {
                LogCancelRequested(_logger, p.RequestId);
                racer.Cancel();
            }
        }
    }

    private async Task<JsonNode?> HandleAsync(string method, JsonNode? @params)
    {
        switch (method)
        {
            case "ping":
                // Reads _model without the load lock, so Loaded can lag a load that is still in
                // progress.
                return JsonSerializer.SerializeToNode(
                    new MediaWorkerProtocol.PingResult(Environment.ProcessId, Loaded: _model is not null),
                    JsonRpcStdioClient.JsonOptions);
            case MediaWorkerProtocol.Load:
            {
                var p = @params?.Deserialize<MediaWorkerProtocol.LoadParams>(JsonRpcStdioClient.JsonOptions)
                    ?? throw new JsonRpcException(JsonRpcError.InvalidParams,
                        $"{MediaWorkerProtocol.Load} needs {{ modelId, cacheDirectory, quantizationHint, provider, allowDownload, preloadDiarization }}");
                // Load runs with CancellationToken.None and never registers in _inFlight, so a
                // cancel notification cannot stop it.
                return JsonSerializer.SerializeToNode(await LoadAsync(p, CancellationToken.None), JsonRpcStdioClient.JsonOptions);
            }
            case MediaWorkerProtocol.Transcribe:
            {
                var p = @params?.Deserialize<MediaWorkerProtocol.TranscribeParams>(JsonRpcStdioClient.JsonOptions)
                    ?? throw new JsonRpcException(JsonRpcError.InvalidParams,
                        $"{MediaWorkerProtocol.Transcribe} needs {{ path, wordTimestamps, diarize, requestId }}");
                // The crash-containment test hook (MediaWorkerProtocol.IsFailFastSentinel): verify
                // drives a real crash against the worker instead of hoping for one in the
                // ONNX runtime. FailFast exits with a non-zero code, so an unexpected exit in the
                // logs means the isolation contract broke.
                if (MediaWorkerProtocol.IsFailFastSentinel(p.Path))
                {
                    LogFailFast(_logger, p.Path);
                    // FailFast ends the process without running finally blocks, disposals or the
                    // unload path.
                    Environment.FailFast("media worker crash hook: " + MediaWorkerProtocol.FailFastSentinelFileName);
                }

                // -32010 is this worker's code for a transcribe before any load. The model is
                // captured once, so a later reassignment of _model does not change the instance
                // this call uses.
                var model = _model ?? throw new JsonRpcException(
                    -32010, $"no model is loaded; send {MediaWorkerProtocol.Load} first");
                // The using scope encloses the try, so the finally removes this entry from
                // _inFlight before the source is disposed.
                using var cts = new CancellationTokenSource();
                if (!_inFlight.TryAdd(p.RequestId, cts))
                {
                    // Thrown before the try, so the finally does not remove the original request's
                    // entry.
                    throw new JsonRpcException(JsonRpcError.InvalidParams, $"requestId '{p.RequestId}' is already in flight");
                }

                try
                {
                    // Adopt a cancel that beat the transcribe to the wire. Hooked BEFORE
                    // TranscribeAsync begins its cooperative-cancellation checkpoints
                    // (between chunks / in VAD), so the pre-cancelled token is observed at
                    // the first checkpoint. Without the hook the request hangs forever.
                    if (_cancelledBeforeStart.TryRemove(p.RequestId, out _))
                    {
                        LogCancelRequested(_logger, p.RequestId);
                        cts.Cancel();
                    }

                    var result = await model.TranscribeAsync(
                        p.Path,
                        new TranscribeOptions { WordTimestamps = p.WordTimestamps, Diarize = p.Diarize, MaxSpeakers = p.Diarize ? p.MaxSpeakers : null },
                        cts.Token).ConfigureAwait(false);
                    return JsonSerializer.SerializeToNode(result, JsonRpcStdioClient.JsonOptions);
                }
                catch (OperationCanceledException) when (cts.IsCancellationRequested)
                {
                    throw new JsonRpcException(-32011, "transcription cancelled by the host");
                }
                finally
                {
                    // Removal in finally frees the requestId after success, failure or cancel
                    // alike.
                    _inFlight.TryRemove(p.RequestId, out _);
                }
            }
            case "unload":
                await UnloadAsync();
                // Answers with an empty object rather than a null result.
                return new JsonObject();
            default:
                throw new JsonRpcException(JsonRpcError.MethodNotFound, $"Unknown method: {method}");
        }
    }

    /// <summary>
    /// Serialized by _loadLock. A second load of the same id returns the current model, and any
    /// other id replaces it.
    /// </summary>
    private async Task<MediaWorkerProtocol.LoadResult> LoadAsync(MediaWorkerProtocol.LoadParams p, CancellationToken ct)
    {
        await _loadLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // A case-insensitive id match reuses the loaded model. Provider, quantization and the
            // other options in p are then ignored.
            if (_model is { } loaded && string.Equals(loaded.ModelId, p.ModelId, StringComparison.OrdinalIgnoreCase))
            {
                return new MediaWorkerProtocol.LoadResult(loaded.ModelId, loaded.IsGpuActive, string.Join(",", loaded.ActiveProviders));
            }

            // The old model is disposed before the new one loads, so two are never resident. If
            // the load then throws, no model remains and transcribe answers -32010.
            await UnloadAsync().ConfigureAwait(false);
            var options = TranscriptionService.TranscriberOptionsFor(p);
            options.LogLevel = LMSupply.OrtLogLevel.Warning;
            // The quantization hint is re-applied on every (re)load: the policy lives in
            // the model repo catalog/metadata, not in this process.
            LogLoading(_logger, p.ModelId, TranscriptionService.ParseExecutionProvider(p.Provider)?.ToString() ?? nameof(ExecutionProvider.Auto));
            var model = await _loadModel(options, ct).ConfigureAwait(false);

            // The load-lock guarantees single-writer model ownership; TranscribeAsync calls
            // still interleave if the host sends them — ITranscriberModel is not necessarily
            // safe to call concurrently, so keep the wire strictly request/response.
            _model = model;
            var providers = string.Join(",", model.ActiveProviders);
            LogLoaded(_logger, model.ModelId, model.IsGpuActive, providers);
            return new MediaWorkerProtocol.LoadResult(model.ModelId, model.IsGpuActive, providers);
        }
        finally
        {
            _loadLock.Release();
        }
    }

    private async Task UnloadAsync()
    {
        var model = _model;
        // Cleared before disposal, so later readers see no model rather than one mid-dispose.
        _model = null;
        if (model is null)
        {
            return;
        }

        try
        {
            // A dispose failure is only logged. The reference is already dropped, so the dispose
            // is never retried.
            await model.DisposeAsync().ConfigureAwait(false);
            LogUnloaded(_logger, model.ModelId);
        }
        catch (Exception ex)
        {
            LogUnloadFailed(_logger, ex, model.ModelId);
        }
    }

    /// <summary>
    /// Releases only the lock. A loaded model is disposed by RunAsync's unload, not here.
    /// </summary>
    public void Dispose() => _loadLock.Dispose();

    [LoggerMessage(Level = LogLevel.Information, Message = "media worker started (pid {Pid})")]
    private static partial void LogStarted(ILogger logger, int pid);

    [LoggerMessage(Level = LogLevel.Information, Message = "media worker stopping: {Reason}")]
    private static partial void LogStopping(ILogger logger, string reason);

    [LoggerMessage(Level = LogLevel.Information, Message = "Loading whisper model: {Model} (requested execution provider: {Provider})")]
    private static partial void LogLoading(ILogger logger, string model, string provider);

    [LoggerMessage(Level = LogLevel.Information, Message = "Whisper model loaded: {Model} (GPU: {Gpu}, providers: {Providers})")]
    private static partial void LogLoaded(ILogger logger, string model, bool gpu, string providers);

    [LoggerMessage(Level = LogLevel.Information, Message = "Whisper model unloaded: {Model}")]
    private static partial void LogUnloaded(ILogger logger, string model);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Whisper model unload failed: {Model}")]
    private static partial void LogUnloadFailed(ILogger logger, Exception ex, string model);

    [LoggerMessage(Level = LogLevel.Information, Message = "cancel requested for transcription {RequestId}")]
    private static partial void LogCancelRequested(ILogger logger, string requestId);

    [LoggerMessage(Level = LogLevel.Critical, Message = "crash hook hit for {Path} — failing fast now")]
    private static partial void LogFailFast(ILogger logger, string path);
}
