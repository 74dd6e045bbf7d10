using FluxIndex.Core.Application.Interfaces;
using DalraDex.Rag.Options;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace DalraDex.Rag.Services;

/// <summary>
/// Warms the embedder at filer-rag host start (with a configured cancellation cap)
/// instead of inline on the first MCP search call. This keeps memorize/search
/// latency predictable.
///
/// Failure modes are best-effort: if construction fails, the cap expires, the model file isn't cached,
/// or any other exception escapes, StartAsync still completes so dependent hosted services
/// don't block boot on it.
/// </summary>
public sealed partial class EmbeddingWarmupService : IHostedService
{
    private readonly IServiceProvider _sp;
    private readonly ILogger<EmbeddingWarmupService> _logger;
    private readonly EmbeddingWarmupState _state;
    private readonly WarmupLastGoodStore? _lastGoodStore;
    private readonly IIndexedContentProbe? _contentProbe;
    // Warmup cap from configuration (`filer:search:warmupTimeoutSeconds`,
    // infra 2603154500), default 120s, minimum 1s. Resolved once at
    // construction so a mid-flight settings change cannot race the
    // in-flight warmup task (mirrors the captured provider in _requestedProvider).
    private readonly int _timeoutSeconds;
    // Execution provider requested by configuration
    // (`[embedding] local_execution_provider`); `Auto` when unset.
    // Reported with warmup logs and the last-good record.
    private readonly string _requestedProvider;

    /// <summary>
    /// Starts completed, so WaitForWarmupAsync returns at once on every skip and early-failure
    /// path.
    /// </summary>
    private Task _warmupTask = Task.CompletedTask;

    public EmbeddingWarmupService(
        IServiceProvider sp,
        ILogger<EmbeddingWarmupService> logger,
        EmbeddingWarmupState state,
        IOptions<FilerRagOptions>? ragOptions = null,
        WarmupLastGoodStore? lastGoodStore = null,
        IIndexedContentProbe? contentProbe = null)
    {
        _sp = sp;
        _logger = logger;
        _state = state;
        _lastGoodStore = lastGoodStore;
        // Probe only; absent in
        // non-SQLite test contexts → load never skipped there (preserves
        // historical behavior for harnesses that resolve a live embedder).
        _contentProbe = contentProbe;
        // Unset gives 120 seconds. Zero or a negative value is raised to 1.
        _timeoutSeconds = Math.Max(1, ragOptions?.Value.Search.WarmupTimeoutSeconds ?? 120);
        var configured = ragOptions?.Value.Embedding.LocalExecutionProvider;
        // A whitespace-only setting also reports as "Auto".
        _requestedProvider = string.IsNullOrWhiteSpace(configured) ? "Auto" : configured!;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // The last-good hint is persisted state, not a current warmup result:
        // prime it before any branch so even an embedder-missing boot keeps
        // it for the metrics resource. Best-effort — never affects startup.
        await TryPrimeLastGoodAsync(cancellationToken).ConfigureAwait(false);

        // Some test harnesses (and embedder-disabled profiles) construct WebApplicationFactory
        // without registering an IEmbeddingService. Treat absence as "nothing to warm" and exit
        // cleanly so the hosted service can never throw on startup.
        IEmbeddingService? embedder;
        string modelName;
        try
        {
            embedder = _sp.GetService<IEmbeddingService>();
            if (embedder is null)
            {
                LogNoEmbedder(_logger);
                _state.MarkSkipped();
                return;
            }

            // When the store has no indexed chunk rows there is nothing
            // to embed — emit SkippedNoContent and keep embedder load deferred to
            // the first memorize/search (the existing lazy path). No task fires,
            // so no RAM/GPU is held on a fresh empty store.
            if (_contentProbe is not null && !_contentProbe.HasIndexedContent())
            {
                LogSkippedNoContent(_logger);
                _state.MarkSkippedNoContent();
                return;
            }

            modelName = embedder.GetModelName();
        }
        catch (Exception ex)
        {
            // Failures before the background task report 0 ms, because no timing has started yet.
            _state.MarkFailed(0, ex.Message);
            LogWarmupFailed(_logger, 0, ex);
            return;
        }
        // Marked before the task is queued, so readers see Running from the moment StartAsync
        // returns.
        _state.MarkRunning();

        // StartAsync returns once this is queued, so host start does not wait for the embedding.
        // If the host token is already cancelled, the task never runs and the state stays Running.
        _warmupTask = Task.Run(async () =>
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // Fresh linked token per warmup attempt so the cap can cancel the
            // warmup without cancelling the host token.
            var warmupTimeout = TimeSpan.FromSeconds(_timeoutSeconds);
            // The linked source also cancels on host shutdown. The catches therefore test the host
            // token first; otherwise a shutdown would be recorded as a timeout.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            try
            {
                // `_timeoutSeconds` is the configured cold-start cap (default 120s).
                cts.CancelAfter(warmupTimeout);
                LogWarmupStarting(_logger, modelName, _requestedProvider, _timeoutSeconds);
                // The input text and the resulting vector are discarded; only the cold-load cost
                // matters.
                await embedder.GenerateEmbeddingAsync("warmup", cts.Token);
                sw.Stop();
                _state.MarkCompleted(sw.ElapsedMilliseconds);

                // last-good hint: successful (uncancelled) boot warmups
                // promote to a persisted record. Best-effort — failure never
                // affects the `completed` state just marked.
                var at = DateTimeOffset.UtcNow;
                // In-memory state is updated before the save, so the hint reflects this success
                // even if persisting fails.
                _state.UpdateLastGood(modelName, _requestedProvider, sw.ElapsedMilliseconds, at);
                // Uses the host token, not the capped one, so the cap cannot cancel the save.
                await TryPersistLastGoodAsync(
                        new WarmupLastGoodRecord(modelName, _requestedProvider, sw.ElapsedMilliseconds, at),
                        cancellationToken)
                    .ConfigureAwait(false);
                LogWarmupCompleted(_logger, sw.ElapsedMilliseconds);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Host shut down before warmup finished — leave state as Running and skip logging.
            }
            catch (OperationCanceledException) when (cts.IsCancellationRequested)
            {
                // Warmup exceeded its configured cap. Track as its own state.
                sw.Stop();
                // Records the actual elapsed time alongside the configured cap, for example 120003
                // ms against a 120 s cap.
                _state.MarkTimedOut(sw.ElapsedMilliseconds, _timeoutSeconds);
                LogWarmupTimedOut(_logger, sw.ElapsedMilliseconds, _timeoutSeconds);
            }
            catch (Exception ex)
            {
                sw.Stop();
                _state.MarkFailed(sw.ElapsedMilliseconds, ex.Message);
                LogWarmupFailed(_logger, sw.ElapsedMilliseconds, ex);
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Loads the durable last-good warmup record into state. Best-effort:
    /// a throw or a cancellation degrades to no last-good hint, never a blocked boot.
    /// </summary>
    private async Task TryPrimeLastGoodAsync(CancellationToken ct)
    {
        // With no store there is no last-good hint at all.
        if (_lastGoodStore is null) return;
        try
        {
            var record = await _lastGoodStore.LoadAsync(ct).ConfigureAwait(false);
            // A missing record leaves the state unprimed.
            if (record is null) return;
            _state.PrimeLastGood(record.Model, record.Provider, record.ElapsedMs, record.CompletedAtUtc);
            LogWarmupLastGoodPrimed(_logger, record.Model, record.Provider, record.CompletedAtUtc);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Host shutting down — skip quietly.
        }
        catch (Exception ex)
        {
            LogWarmupLastGoodPrimeFailed(_logger, ex);
        }
    }

    /// <summary>
    /// Persists one last-good record. Best-effort: a throw is logged and
    /// never escapes.
    /// </summary>
    private async Task TryPersistLastGoodAsync(WarmupLastGoodRecord record, CancellationToken ct)
    {
        if (_lastGoodStore is null) return;
        try
        {
            await _lastGoodStore.SaveAsync(record, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Host shutting down — skip quietly.
        }
        catch (Exception ex)
        {
            LogWarmupLastGoodPersistFailed(_logger, ex);
        }
    }

    /// <summary>
    /// Neither waits for nor cancels the warmup. It stops only through its cap or the token given
    /// to StartAsync.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken)
        => Task.CompletedTask;

    /// <summary>
    /// Test/diagnostic helper: awaits the background warmup to finish (or fail).
    /// </summary>
    public Task WaitForWarmupAsync() => _warmupTask;

    [LoggerMessage(Level = LogLevel.Information, Message = "Embedder warmup starting (model={ModelName}, provider={RequestedProvider}, cap={TimeoutSeconds}s)")]
    private static partial void LogWarmupStarting(ILogger logger, string modelName, string requestedProvider, int timeoutSeconds);

    [LoggerMessage(Level = LogLevel.Information, Message = "Embedder warmup completed in {ElapsedMs} ms — first search will not pay cold-init cost")]
    private static partial void LogWarmupCompleted(ILogger logger, long elapsedMs);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Embedder warmup failed after {ElapsedMs} ms — first search will pay cold-init cost on demand")]
    private static partial void LogWarmupFailed(ILogger logger, long elapsedMs, Exception exception);

    [LoggerMessage(Level = LogLevel.Information, Message = "Embedder warmup exceeded {CapSeconds}s cap after {ElapsedMs} ms — cancelling; first search will pay cold-init cost on demand")]
    private static partial void LogWarmupTimedOut(ILogger logger, long elapsedMs, int capSeconds);

    [LoggerMessage(Level = LogLevel.Information, Message = "Embedder warmup skipped — no IEmbeddingService registered")]
    private static partial void LogNoEmbedder(ILogger logger);

    [LoggerMessage(Level = LogLevel.Information, Message = "Embedder warmup skipped — no indexed content yet; model loads on first memorize/search (ISSUE-filer-20260717-0004)")]
    private static partial void LogSkippedNoContent(ILogger logger);

    [LoggerMessage(Level = LogLevel.Debug, Message = "Embedder warmup last-good primed: model={Model}, provider={Provider}, completedAt={CompletedAt}")]
    private static partial void LogWarmupLastGoodPrimed(ILogger logger, string? model, string? provider, DateTimeOffset completedAt);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Embedder warmup last-good prime failed unexpectedly (best-effort; boot continues without the last-good hint)")]
    private static partial void LogWarmupLastGoodPrimeFailed(ILogger logger, Exception exception);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Embedder warmup last-good persist failed unexpectedly (best-effort; the previous record stays)")]
    private static partial void LogWarmupLastGoodPersistFailed(ILogger logger, Exception exception);
}
