namespace DalraDex.Rag.Services;

/// <summary>
/// The result of closing a download — everything the ending row needs, already shaped for
/// `LocalModelEnding` (Diagnostics), so the host wrapper passes it straight through without a
/// translation layer of its own.
/// </summary>
public sealed record ModelDownloadEnding(
    string Outcome,
    long Bytes,
    long? TotalBytes,
    long DurationMs,
    bool Resumed,
    string FailureClass,
    DateTimeOffset At);

/// <summary>
/// Per-request accounting for an ensure-present download: sums the per-file byte/total figures
/// across the request's assets, measures the wall clock from the first progress event, and expands
/// "Resumed" from its observable footprints (see DIAGNOSTICS.md — per file, any bytes seen in its
/// first progress event). The single-byte implementation invariant — LMSupply's byte-identity gate
/// — says an intentionally resumed file's total can still differ from its first total.
/// </summary>
/// <remarks>
/// Pure policy: no DI, no Diagnostics dependency, no host types. Thread-safe — a scoped host may
/// report progress from LMSupply's download thread while the main thread declares and closes.
/// </remarks>
public sealed class ModelDownloadTracker
{
    private readonly TimeProvider _clock;
    /// <summary>
    /// Every field below is read and written only under this lock, since progress may arrive on
    /// another thread.
    /// </summary>
    private readonly Lock _gate = new();
    private readonly Dictionary<string, long> _bytesByFile = new(StringComparer.Ordinal);
    private readonly Dictionary<string, long> _totalByFile = new(StringComparer.Ordinal);
    private long? _overallBytes;
    private long? _overallTotal;
    private long? _expectedTotal;
    private long _startedAt;
    private bool _seen;
    private bool _resumed;
    private bool _downloadingNow;
    private bool _cancelled;
    private bool _abandoned;
    private Exception? _failure;
    private bool _closed;

    /// <summary>
    /// <paramref name="clock"/> is the monotonic duration source (tests swap in a fake);
    /// <c>EndedAt</c> wall stamps always come from <see cref="TimeProvider.GetUtcNow"/>, whose
    /// default matches the DiagnosticEntry stamping shape.
    /// </summary>
    public ModelDownloadTracker(TimeProvider? clock = null)
    {
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>
    /// The host declares the request's expected combined total before the download starts (the
    /// PersistentState.CurrentBytes beyond-visible accounting). It is the
    /// ending's total only when no progress event reported one.
    /// </summary>
    public void Expect(long? estimatedTotalBytes = null)
    {
        lock (_gate)
        {
            // Once progress or an earlier Expect has started the request, the estimate is ignored.
            // Starting the clock here puts the time before the first progress event into the
            // duration.
            if (_closed || _seen)
            {
                return;
            }
            _seen = true;
            _startedAt = _clock.GetTimestamp();
            _downloadingNow = true;
            // A zero or negative estimate counts as no estimate.
            _expectedTotal = estimatedTotalBytes is > 0 ? estimatedTotalBytes : null;
        }
    }

    /// <summary>
    /// Feeds one normalized LMSupply progress event. Only download events are accounted; their one
    /// non-downloading phase (ProcessingFile) parks the declared
    /// Downloading state — extraction is not a download — without closing out the request, which a
    /// *later* Downloading event for the same file may still continue.
    /// </summary>
    public void Report(LMSupply.DownloadProgress p)
    {
        // Non-download events are dropped before taking the lock, because they touch no state.
        if (p.Kind != LMSupply.DownloadKind.Download)
        {
            return;
        }
        lock (_gate)
        {
            if (_closed)
            {
                return;
            }
            // A non-Downloading phase parks the request without closing it. While parked, Failed
            // and Cancelled are ignored.
            if (p.Phase != LMSupply.DownloadPhase.Downloading)
            {
                _downloadingNow = false;
                return;
            }
            // Events without a file name share one empty-name bucket.
            var name = p.FileName ?? string.Empty;
            if (!_seen)
            {
                _seen = true;
                _startedAt = _clock.GetTimestamp();
            }
            // A file whose first Downloading event already has bytes marks the whole request
            // resumed. For example, a first event showing 4 MB of 10 MB counts as resumed.
            if (!_bytesByFile.ContainsKey(name) && p.BytesDownloaded > 0)
            {
                _resumed = true;
            }
            // Per-file counts replace rather than add, so a file reporting 3 MB and then 7 MB
            // counts 7 MB.
            _bytesByFile[name] = p.BytesDownloaded;
            // A missing or zero total never overwrites a known one.
            if (p.TotalBytes > 0)
            {
                _totalByFile[name] = p.TotalBytes;
            }
            // Overall figures, when the event carries them, take precedence over the per-file
            // sums; null = not asserted, the last value stands.
            _overallBytes = p.OverallBytesDownloaded ?? _overallBytes;
            _overallTotal = p.OverallTotalBytes ?? _overallTotal;
            _downloadingNow = true;
        }
    }

    /// <summary>The request's inner operation failed — the classification follows at Close.</summary>
    public void Failed(Exception ex)
    {
        lock (_gate)
        {
            // First cause wins.
            if (!_closed && _seen && _downloadingNow && _failure == null)
            {
                // Failures before any progress, after Close, or while parked are ignored. Only the
                // first recorded failure is kept.
                _failure = ex;
            }
        }
    }

    /// <summary>The request was cancelled.</summary>
    public void Cancelled()
    {
        lock (_gate)
        {
            if (!_closed && _seen && _downloadingNow)
            {
                // Cancellation is gated the same way as failure, and at Close it outranks a
                // recorded failure.
                _cancelled = true;
            }
        }
    }

    /// <summary>
    /// Deliberate cancellations an ending row must not speak for — reset, reinstall, account
    /// deletion. The host wrapper slots this before <see cref="Close"/>; all
    /// three leave the Diagnostics row store empty, so there is nothing to delete or purge.
    /// </summary>
    public void Abandon()
    {
        lock (_gate)
        {
            if (!_closed)
            {
                // Has no effect after Close.
                _abandoned = true;
            }
        }
    }

    /// <summary>
    /// Closes the request, yielding its ending — or null when the request declared and downloaded
    /// nothing (ALREADY_CURRENT) or was <see cref="Abandon"/>ed, since no ending row exists for it.
    /// The host wrapper must call this on every exit (returned, threw, or was cancelled), guarding
    /// "no post without a pre" — the host-wrapper discipline, owned there, not here.
    /// </summary>
    public ModelDownloadEnding? Close()
    {
        using var scope = _gate.EnterScope();
        _closed = true;
        // No ending when nothing started or the request was abandoned. The request is still marked
        // closed, so later reports are ignored.
        if (!_seen || _abandoned)
        {
            return null;
        }
        // Cancelled beats failed, and failed beats completed.
        var outcome = _cancelled
            ? ModelDownloadOutcomes.Cancelled
            : (_failure != null ? ModelDownloadOutcomes.Failed : ModelDownloadOutcomes.Completed);
        // The overall total wins, then the sum of per-file totals, then the declared estimate. For
        // example, files of 100 and 250 bytes with no overall figure give 350.
        var totalBytes = _overallTotal ?? (_totalByFile.Count > 0 ? _totalByFile.Values.Sum() : _expectedTotal);
        // Bytes come from the overall figure, else the per-file sum, which is 0 when no file
        // reported.
        var bytes = _overallBytes ?? _bytesByFile.Values.Sum();
        return new ModelDownloadEnding(
            outcome,
            bytes,
            totalBytes,
            (long)_clock.GetElapsedTime(_startedAt).TotalMilliseconds,
            _resumed,
            outcome == ModelDownloadOutcomes.Failed ? ModelDownloadOutcomes.Classify(_failure!) : ModelDownloadOutcomes.NoFailure,
            _clock.GetUtcNow());
    }
}
