namespace DalraDex.Async;

/// <summary>
/// Releases an <see cref="IAsyncEnumerator{T}"/> (e.g. an SSE stream) that may
/// have a read parked on it, without hanging.
///
/// <list type="bullet">
///   <item><description>
///     <see cref="IAsyncEnumerator{T}.DisposeAsync"/> runs the enumerator's
///     <c>finally</c> blocks. Disposing it while a
///     <see cref="IAsyncEnumerator{T}.MoveNextAsync"/> is still parked is not
///     done: the parked read is cancelled first and given a bounded time to
///     unwind.
///   </description></item>
///   <item><description>
///     If the parked read does not unwind within that time, the enumerator is
///     left undisposed rather than torn down concurrently with the live read.
///   </description></item>
/// </list>
///
/// Orphaning the connection before handing the enumerator here is the caller's
/// responsibility. What this helper owns is the release sequencing.
/// </summary>
public static class AsyncEnumeratorRelease
{
    /// <summary>
    /// Default bound on how long a parked read is given to observe cancellation
    /// and unwind. Bounded, never unbounded.
    /// </summary>
    public static readonly TimeSpan DefaultGrace = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Cancels the caller's parked read, waits a bounded time for it to observe
    /// cancellation and unwind, then disposes the enumerator. If the read is still
    /// parked after the wait, the enumerator is not disposed.
    /// </summary>
    /// <param name="enumerator">The async enumerator to release. Not null.</param>
    /// <param name="pendingRead">The caller's still-incomplete <c>MoveNextAsync()</c>
    /// task, or null if there is no parked read (the tail-dispose path).</param>
    /// <param name="readCts">The <see cref="CancellationTokenSource"/> the parked
    /// read was created with. Not null.</param>
    /// <param name="grace">Override the bounded wait; <c>null</c> = <see cref="DefaultGrace"/>.</param>
    public static async ValueTask DisposeAsync<T>(
        IAsyncEnumerator<T> enumerator, Task<bool>? pendingRead, CancellationTokenSource readCts, TimeSpan? grace = null)
    {
        System.ArgumentNullException.ThrowIfNull(enumerator);
        System.ArgumentNullException.ThrowIfNull(readCts);

        if (pendingRead != null && !pendingRead.IsCompleted)
        {
            // 1. Cancel the caller's own read so it can observe the token and
            //    unwind its current iteration.
            await readCts.CancelAsync().ConfigureAwait(false);

            // 2. Wait — bounded — for the parked read to observe it and return.
            var grace_ = grace ?? DefaultGrace;
            await Task.WhenAny(pendingRead, Task.Delay(grace_)).ConfigureAwait(false);

            // 3. An enumerator whose read is STILL parked (it did not unwind
            //    within the grace) is not disposed: its finally would run
            //    concurrently with the still-live parked read. Leaking one
            //    already-orphaned stream is preferred over that.
            if (!pendingRead.IsCompleted)
            {
                return;
            }
        }

        // 4. The parked read has settled (or there was none). Observe it — any
        //    exception it ended with is swallowed, not surfaced — and dispose the
        //    enumerator, which runs its finally blocks. Both awaits consume their
        //    task (no unobserved-exception warnings).
        if (pendingRead != null)
        {
            try { await pendingRead.ConfigureAwait(false); }
            catch { /* read settled on cancellation / faulted — expected, swallowed */ }
        }

        try { await enumerator.DisposeAsync().ConfigureAwait(false); }
        catch (OperationCanceledException) { /* iterator observed cancellation while disposing */ }
    }
}
