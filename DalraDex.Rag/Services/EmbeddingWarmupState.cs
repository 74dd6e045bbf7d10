namespace DalraDex.Rag.Services;

/// <summary>
/// Singleton that exposes the current embedding warmup state to the UI so it can decide whether
/// to disable chat-form submit while the local ONNX embedding model finishes loading.
/// </summary>
/// <remarks>
/// Thread-safe for the producer/consumer pattern used here:
/// a single background warmup task writes progress (Running → Completed / Failed / TimedOut);
/// request tasks read <see cref="Status"/> to gate retrieval. Every read and write is guarded
/// by a single lock because the state carries multiple fields.
/// </remarks>
public sealed class EmbeddingWarmupState
{
    /// <summary>
    /// One lock covers every field, so a reader never sees the status of one transition paired with
    /// the elapsed time or error of another.
    /// </summary>
    private readonly object _lock = new();
    private EmbeddingWarmupStatus _status;
    private long _elapsedMs;
    private string? _errorMessage;

    /// <summary>The last model id that completed a warmup pass.</summary>
    private string? _lastGoodModel;
    /// <summary>The provider that produced <see cref="_lastGoodModel"/>.</summary>
    private string? _lastGoodProvider;
    /// <summary>Wall-clock duration at which <see cref="_lastGoodModel"/> finished warmup.</summary>
    private long _lastGoodElapsedMs;
    /// <summary>Wall-clock instant (UTC) at which <see cref="_lastGoodModel"/> finished warmup.</summary>
    private DateTimeOffset? _lastGoodAtUtc;

    /// <summary>
    /// Each getter takes the lock on its own. Reading Status and then ElapsedMs can therefore span
    /// two different transitions.
    /// </summary>
    public EmbeddingWarmupStatus Status { get { lock (_lock) return _status; } }
    public long ElapsedMs { get { lock (_lock) return _elapsedMs; } }
    public string? ErrorMessage { get { lock (_lock) return _errorMessage; } }

    /// <summary>Last model id that finished warmup, in this process. Null before the first success.</summary>
    public string? LastGoodModel { get { lock (_lock) return _lastGoodModel; } }
    /// <summary>Provider id of the last successful warmup pass.</summary>
    public string? LastGoodProvider { get { lock (_lock) return _lastGoodProvider; } }
    /// <summary>Elapsed ms of the last successful warmup pass.</summary>
    public long LastGoodElapsedMs { get { lock (_lock) return _lastGoodElapsedMs; } }
    /// <summary>UTC instant of the last successful warmup pass. Null before first success.</summary>
    public DateTimeOffset? LastGoodAtUtc { get { lock (_lock) return _lastGoodAtUtc; } }

    internal void MarkRunning()
    {
        // Resetting elapsed and error here keeps an earlier failure message from showing during a
        // new pass.
        lock (_lock) { _status = EmbeddingWarmupStatus.Running; _elapsedMs = 0; _errorMessage = null; }
    }
    internal void MarkCompleted(long elapsedMs)
    {
        // This leaves the last-good fields alone. A completed pass also needs UpdateLastGood to
        // record which model succeeded.
        lock (_lock) { _status = EmbeddingWarmupStatus.Completed; _elapsedMs = elapsedMs; _errorMessage = null; }
    }

    /// <summary>
    /// Bootstrap path used after the settings store has been opened. Stamps the
    /// last-good metadata WITHOUT changing the warmup status — the current process still needs
    /// to warm the new model and we don't want the UI to flash "Completed" before that has
    /// happened. Calling <see cref="MarkCompleted"/> instead would misreport the warmup succeeded
    /// before any model was actually loaded.
    /// </summary>
    internal void PrimeLastGood(string model, string provider, long elapsedMs, DateTimeOffset atUtc)
    {
        // This writes the same four fields as UpdateLastGood. Neither method touches _status,
        // _elapsedMs or _errorMessage.
        lock (_lock)
        {
            _lastGoodModel = model;
            _lastGoodProvider = provider;
            _lastGoodElapsedMs = elapsedMs;
            _lastGoodAtUtc = atUtc;
        }
    }

    /// <summary>
    /// Updates the last-good metadata without changing the warmup status. Used when a fresh warmup
    /// pass actually completes against the current model selection.
    /// </summary>
    internal void UpdateLastGood(string model, string provider, long elapsedMs, DateTimeOffset atUtc)
    {
        lock (_lock)
        {
            _lastGoodModel = model;
            _lastGoodProvider = provider;
            _lastGoodElapsedMs = elapsedMs;
            _lastGoodAtUtc = atUtc;
        }
    }
    internal void MarkFailed(long elapsedMs, string error)
    {
        lock (_lock) { _status = EmbeddingWarmupStatus.Failed; _elapsedMs = elapsedMs; _errorMessage = error; }
    }
    internal void MarkTimedOut(long elapsedMs, int capSeconds)
    {
        lock (_lock)
        {
            _status = EmbeddingWarmupStatus.TimedOut;
            _elapsedMs = elapsedMs;
            // The message is built from the cap; for example, capSeconds 30 gives "Warmup exceeded
            // 30s cap."
            _errorMessage = $"Warmup exceeded {capSeconds}s cap.";
        }
    }
    internal void MarkSkipped()
    {
        // Skipped, SkippedNoContent and Disabled all zero the elapsed time and clear the error,
        // just as MarkRunning does.
        lock (_lock) { _status = EmbeddingWarmupStatus.Skipped; _elapsedMs = 0; _errorMessage = null; }
    }

    internal void MarkSkippedNoContent()
    {
        lock (_lock)
        {
            _status = EmbeddingWarmupStatus.SkippedNoContent;
            _elapsedMs = 0;
            _errorMessage = null;
        }
    }

    internal void MarkDisabled()
    {
        lock (_lock) { _status = EmbeddingWarmupStatus.Disabled; _elapsedMs = 0; _errorMessage = null; }
    }
}
