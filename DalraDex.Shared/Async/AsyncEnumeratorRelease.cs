using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace DalraDex.Async;

/// <summary>
/// Abandons a <see cref="IAsyncEnumerator{T}"/> whose owner no longer wants
/// its remaining elements — most visibly a
/// <c>CompleteStreamingAsync</c> pull the caller has walked away from.
/// </summary>
public static class AsyncEnumeratorRelease
{
    /// <summary>
    /// How long <see cref="DisposeAsync{T}"/> waits for an abandoned,
    /// unbounded read to settle before giving up on it.
    /// Small on purpose: an abandoned read settles either in microseconds
    /// (the common case) or never.
    /// </summary>
    public static readonly TimeSpan DefaultGrace = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Release <paramref name="enumerator"/>, whose outstanding
    /// <see cref="IAsyncEnumerator{T}.MoveNextAsync"/> read is
    /// <paramref name="pendingRead"/> and was issued under
    /// <paramref name="readCts"/>.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Cancel-then-await, and do not dispose underneath a read that is
    /// still running. An enumerator may start producing on the first
    /// <c>MoveNextAsync</c> rather than on <c>GetAsyncEnumerator</c> — a
    /// <c>DetachedJobStream</c> does, queuing its detached producer inside
    /// the first pull. Disposing mid-flight abandons that queued write and
    /// the producer fails:
    /// </para>
    /// <code>
    /// System.InvalidOperationException: Running the detached job stream
    /// producer failed.
    /// ---&gt; System.ObjectDisposedException:
    ///      Cannot access a disposed SemaphoreSlim.
    ///   at FilerDetachedJobStreamUtility.RunAsync
    ///   at FilerDetachedJobQueue.RunAwaitedWorkerAsync
    /// </code>
    /// <para>
    /// The producer then reports its own failure only after the job has
    /// completed — after the awaiting caller may already have returned —
    /// so the consumer sees a worker crash with no usable cause.
    /// </para>
    /// <para>
    /// Awaiting the read, by contrast, blocks forever on a producer that
    /// sits idle on a non-terminal frame. Hence the bounded grace: cancel,
    /// give the read that long to settle, and if it has not, return
    /// without disposing.
    /// </para>
    /// </remarks>
    public static async ValueTask DisposeAsync<T>(
        IAsyncEnumerator<T> enumerator,
        Task<bool>? pendingRead,
        CancellationTokenSource readCts,
        TimeSpan? grace = null)
    {
        ArgumentNullException.ThrowIfNull(enumerator);
        ArgumentNullException.ThrowIfNull(readCts);

        // Only a read still in flight needs cancelling. A null read (nothing pulled yet) or an
        // already completed one goes straight to being observed and disposed.
        if (pendingRead is { IsCompleted: false })
        {
            // Cancel before waiting, so a read that honours the token can settle well inside the
            // grace instead of the wait running its full length.
            await readCts.CancelAsync().ConfigureAwait(false);
            // WhenAny does not throw when the read faults or is cancelled, so this wait always
            // ends after the read settles or the grace elapses (one second by default). Any fault
            // is observed below.
            await Task.WhenAny(
                pendingRead,
                Task.Delay(grace ?? DefaultGrace)).ConfigureAwait(false);

            // Still running means the producer is blocked somewhere
            // cancellation does not reach; disposing now would fail it,
            // so the enumerator is left alone.
            if (!pendingRead.IsCompleted)
            {
                return;
            }
        }

        if (pendingRead is not null)
        {
            try
            {
                // The read has already completed here, so this never blocks. It only surfaces the
                // read's result or exception so the task's failure does not go unobserved.
                await pendingRead.ConfigureAwait(false);
            }
            catch
            {
                // The caller already decided to walk away; a failed or
                // cancelled read is exactly what the caller asked for.
            }
        }

        try
        {
            // Reached only once any pending read has settled, so disposal never runs under a live
            // MoveNextAsync. Only cancellation is swallowed; any other disposal failure reaches
            // the caller.
            await enumerator.DisposeAsync().ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
    }
}
