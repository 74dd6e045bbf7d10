namespace DalraDex.Mcp.WorkingAgent;

/// <summary>
/// Trailing batch window with a fixed cap during an ongoing burst.
///
/// <para>More than a timer: an observational invalidation — a file changed — being <i>coalesced</i>
/// by a trailing window, one authority (a verifying rebuild) folding any number of them. Not
/// polling, not a full rebuild per event, and a flush that still comes during a long save
/// storm.</para>
///
/// <para>The shape: <see cref="Touch"/> on every change; the window closes <c>window</c>
/// after the <i>last</i> one; and once a burst has been arriving for <c>cap</c>, it closes
/// anyway on the original deadline and the next burst starts fresh. Quiet ends in
/// <see cref="BatchFlushReason.Quiet"/> — settled. Sustained traffic ends in
/// <see cref="BatchFlushReason.Cap"/> — the flush announces that it was not settled, instead of
/// waiting forever for quiet that never comes.</para>
///
/// <para>Takes an injectable <see cref="TimeProvider"/> so the scheduling is a test subject in its
/// own right.</para>
/// </summary>
public sealed class TrailingBatchWindow : IDisposable
{
        private readonly TimeProvider _time;
        private readonly TimeSpan _window;
        private readonly TimeSpan _cap;
        private readonly Action<BatchFlushReason> _onFlush;
        private readonly object _lock = new();
        private ITimer? _timer;
        private bool _armed;
        private DateTimeOffset _firstChangeAt;
        private BatchFlushReason _pendingReason;
        private bool _disposed;

        public TrailingBatchWindow(
            TimeProvider time,
            TimeSpan window,
            TimeSpan cap,
            Action<BatchFlushReason> onFlush)
        {
            ArgumentNullException.ThrowIfNull(time);
            ArgumentNullException.ThrowIfNull(onFlush);
            if (window <= TimeSpan.Zero)
                throw new ArgumentOutOfRangeException(nameof(window), "The quiet window must be positive.");
            // This keeps the first touch's window from reaching past the cap deadline.
            if (cap < window)
                throw new ArgumentOutOfRangeException(nameof(cap), "The cap must be at least the quiet window.");

            _time = time;
            _window = window;
            _cap = cap;
            _onFlush = onFlush;
        }

        /// <summary>Whether a batch is currently accumulating. For tests and diagnostics.</summary>
        public bool IsArmed
        {
            get
            {
                lock (_lock) return _armed;
            }
        }

        /// <summary>
        /// A change arrived. Re-arms the quiet window, unless the burst has already been arriving
        /// for the cap — then it holds, so a long save storm cannot starve the flush.
        /// </summary>
        public void Touch()
        {
            lock (_lock)
            {
                if (_disposed) return;

                var now = _time.GetUtcNow();
                TimeSpan delay;

                if (!_armed)
                {
                    _armed = true;
                    _firstChangeAt = now;
                    delay = _window;
                    _pendingReason = BatchFlushReason.Quiet;
                }
                else
                {
                    // The cap deadline is anchored to the burst's first change and never moves.
                    // Example: window 2s, cap 10s, first change at t=0. A touch at t=7 leaves 3s,
                    // so the window re-arms. A touch at t=9 leaves 1s, so the timer fires at t=10
                    // with Cap.
                    var untilCap = (_firstChangeAt + _cap) - now;
                    if (untilCap <= _window)
                    {
                        // A touch arriving after the cap deadline gives a negative remainder. The
                        // timer only accepts a non-negative due time (or infinite), so the flush
                        // is clamped to fire immediately.
                        delay = untilCap < TimeSpan.Zero ? TimeSpan.Zero : untilCap;
                        _pendingReason = BatchFlushReason.Cap;
                    }
                    else
                    {
                        delay = _window;
                        _pendingReason = BatchFlushReason.Quiet;
                    }
                }

                // There is one timer, created lazily and then reused. Its period is infinite, so
                // each arming fires once.
                if (_timer is null)
                    _timer = _time.CreateTimer(OnTimer, null, delay, Timeout.InfiniteTimeSpan);
                else
                    _timer.Change(delay, Timeout.InfiniteTimeSpan);
            }
        }

        private void OnTimer(object? state)
        {
            BatchFlushReason reason;
            lock (_lock)
            {
                // A callback that fires after a flush or a dispose does nothing. Clearing _armed
                // under the lock makes the next Touch start a fresh burst.
                if (!_armed || _disposed) return;
                _armed = false;
                reason = _pendingReason;
            }

            // The handler is called outside the lock, so it can call Touch or Dispose without
            // deadlocking.
            _onFlush(reason);
        }

        /// <summary>
        /// Stops the clock: a pending batch cannot fire later against a caller that no longer
        /// listens. Touches after a dispose are ignored.
        /// </summary>
        public void Dispose()
        {
            lock (_lock)
            {
                if (_disposed) return;
                _disposed = true;
                _armed = false;
                _timer?.Dispose();
                _timer = null;
            }
        }
    }
