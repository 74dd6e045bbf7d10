using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Channels;

namespace DalraDex.Rag.Services;

/// <summary>
/// In-process pub/sub fan-out for import-source change events. Handlers (webhook,
/// future file-watcher) Publish to the broadcast; the import loop on /IMPORT/&lt;source&gt;
/// subscribes per connection and echoes matching scopes onto the worker SSE channel.
///
/// Per-subscriber bounded channel (DropOldest) so a slow SSE client cannot back up
/// the publisher. The class itself imports zero ASP.NET — it's a plain in-process
/// stream.
/// </summary>
public sealed class VaultChangeBus
{
    private readonly ConcurrentDictionary<Guid, Channel<VaultChangeEvent>> _subscribers = new();

    /// <summary>Fan-out an event to all currently-subscribed sinks. Non-blocking — drops the
    /// oldest queued item per-subscriber rather than waiting on a slow consumer.</summary>
    public void Publish(VaultChangeEvent evt)
    {
        ArgumentNullException.ThrowIfNull(evt);
        // Enumerating the dictionary tolerates concurrent Subscribe and Unsubscribe calls. A sink
        // added during the loop may or may not receive this event.
        foreach (var (_, channel) in _subscribers)
        {
            // With DropOldest a full channel still accepts the write; TryWrite only returns
            // false when the sub was completed between GetEnumerator and TryWrite — nothing
            // to do in that case.
            channel.Writer.TryWrite(evt);
        }
    }

    /// <summary>Subscribe a new sink. Returns a (token, stream) pair; cancel the token (or
    /// call <see cref="Unsubscribe"/> with it) to release the slot. The stream ends when
    /// either the cancellation token fires or <see cref="Unsubscribe"/> completes the channel.
    /// Caller is responsible for filtering on <see cref="VaultChangeEvent.Source"/>.</summary>
    public (Guid Token, IAsyncEnumerable<VaultChangeEvent> Stream) Subscribe(
        int capacity = 64, CancellationToken cancellationToken = default)
    {
        // CreateBounded rejects a capacity below 1. Drain is the only reader, but Publish may run
        // from several threads at once, hence SingleWriter = false.
        var channel = Channel.CreateBounded<VaultChangeEvent>(new BoundedChannelOptions(capacity)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = true,
            SingleWriter = false,
        });
        var token = Guid.NewGuid();
        // The subscription goes live here, before the stream is enumerated, so events published in
        // between are buffered up to capacity. Only Unsubscribe or the drain's finally block
        // removes this entry, so a stream that is never enumerated keeps its slot.
        _subscribers[token] = channel;
        return (token, Drain(token, channel, cancellationToken));
    }

    /// <summary>Release a subscription. Idempotent; safe to call multiple times or after
    /// the channel has already self-removed via its enumerator's finally block.</summary>
    public void Unsubscribe(Guid token)
    {
        // Only the caller that wins TryRemove completes the channel. Completion lets the reader
        // drain the queued items and then end.
        if (_subscribers.TryRemove(token, out var ch))
            ch.Writer.TryComplete();
    }

    private async IAsyncEnumerable<VaultChangeEvent> Drain(
        Guid token,
        Channel<VaultChangeEvent> channel,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        try
        {
            await foreach (var item in channel.Reader.ReadAllAsync(cancellationToken))
                yield return item;
        }
        finally
        {
            // This runs on normal completion, on cancellation, and when the consumer stops
            // enumerating early, so Publish stops writing to an abandoned channel.
            Unsubscribe(token);
        }
    }

    /// <summary>Active subscriber count — observability surface; tests + admin UI.</summary>
    public int SubscriberCount => _subscribers.Count;
}
