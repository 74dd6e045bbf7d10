using System.Collections.Concurrent;
using System.Threading.Channels;

namespace DalraDex.Rag.Services;

/// <summary>
/// Process-wide in-process event bus that fans every published event out to every active
/// subscriber. Replaces the competing-consumer <see cref="System.Threading.Channels.Channel{T}"/>
/// pattern for cases where the same event MUST be observed by N independent stream consumers
/// (e.g. two browser tabs both subscribed to the same stream).
/// </summary>
/// <remarks>
/// Each subscriber gets its own bounded <see cref="Channel{T}"/> with
/// <see cref="BoundedChannelFullMode.DropOldest"/> backpressure so a slow consumer cannot stall
/// the producer or starve the other subscribers. <see cref="Publish"/> iterates the active
/// subscribers and pushes to each channel — no lock on the hot path beyond the
/// ConcurrentDictionary's internal striping.
/// </remarks>
public sealed class FanOutBus<T>
{
    private readonly ConcurrentDictionary<Guid, Channel<T>> _subscribers = new();

    /// <summary>
    /// Fire-and-forget broadcast — every active subscriber gets its own copy of <paramref name="evt"/>.
    /// Subscribers that are faster than the publisher still receive every event; slow subscribers
    /// drop their oldest pending event when their per-subscriber bound is hit (UI staleness over
    /// memory pressure).
    /// </summary>
    public void Publish(T evt)
    {
        // Null events are rejected before any subscriber sees them.
        ArgumentNullException.ThrowIfNull(evt);
        foreach (var kvp in _subscribers)
        {
            // On a DropOldest channel, TryWrite does not fail because the buffer is full. It
            // returns false only once the channel is completed, and that result is ignored.
            kvp.Value.Writer.TryWrite(evt);
        }
    }

    /// <summary>
    /// Opens a new subscription. The caller MUST call <see cref="Unsubscribe"/> with the returned
    /// token (or finish enumerating the events) when done — that removes the per-subscriber channel
    /// from the dictionary so the bus doesn't keep buffering references for dead connections.
    /// </summary>
    public (Guid Token, IAsyncEnumerable<T> Events) Subscribe(
        int capacity = 64,
        CancellationToken cancellationToken = default)
    {
        // SingleReader holds because only Drain reads the channel. Publish may run on several
        // threads, so there can be many writers. Capacity must be at least 1 or the options
        // constructor throws.
        var channel = Channel.CreateBounded<T>(new BoundedChannelOptions(capacity)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = true,
            SingleWriter = false,
        });
        var token = Guid.NewGuid();
        // The channel is registered before the caller starts enumerating. Events published in
        // between are buffered, up to capacity.
        _subscribers[token] = channel;
        return (token, Drain(token, channel, cancellationToken));
    }

    /// <summary>
    /// Detaches a subscriber. The per-subscriber channel is completed so any in-flight
    /// <c>ReadAllAsync</c> on it sees "no more items" and its enumerator exits naturally.
    /// </summary>
    public void Unsubscribe(Guid token)
    {
        if (_subscribers.TryRemove(token, out var channel))
        {
            // Completing the writer lets the reader drain items already buffered before
            // ReadAllAsync ends.
            channel.Writer.TryComplete();
        }
    }

    /// <summary>
    /// Active subscriber count. Useful for diagnostics (count is non-zero whenever any
    /// subscription is open).
    /// </summary>
    public int SubscriberCount => _subscribers.Count;

    /// <summary>
    /// This is a lazy iterator: if the caller never enumerates it, the finally block never runs and
    /// the subscription stays registered until Unsubscribe is called.
    /// </summary>
    private async IAsyncEnumerable<T> Drain(
        Guid token,
        Channel<T> channel,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        try
        {
            await foreach (var evt in channel.Reader.ReadAllAsync(cancellationToken))
            {
                yield return evt;
            }
        }
        finally
        {
            // This runs on normal end, cancellation, or early disposal of the enumerator. A second
            // Unsubscribe for the same token does nothing because TryRemove finds no entry.
            Unsubscribe(token);
        }
    }
}
