using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Channels;

namespace DalraDex.Mcp.WorkingAgent;

/// <summary>
/// An in-process pub/sub for <see cref="AgentExecutionEvent"/> — how one execution's
/// execution events fan out to every consumer watching it, such as an SSE endpoint or a
/// debug panel.
///
/// <para>Each subscriber gets its own bounded lane of the events published after it
/// subscribed. The bus also tracks which executions are mid-cycle: a <c>started</c>
/// event marks one running, and <c>completed</c>, <c>unfulfilled</c> or <c>failed</c>
/// clears it.</para>
///
/// <para>In-memory and typed on purpose: in-process is what keeps publishing cheap — a
/// channel write, not an SQLite round-trip.</para>
/// </summary>
public sealed class AgentEventBus
{
    /// <summary>The default capacity of a subscriber's lane.</summary>
    public const int DefaultCapacity = 256;

    /// <summary>
    /// The <c>Type</c> of a running snapshot event.
    /// </summary>
    public const string RunningSnapshotType = "running";

    private readonly ConcurrentDictionary<Guid, Lane> _lanes = new();
    /// <summary>
    /// Keyed by execution id, valued by agent id; one agent can have several executions live, hence
    /// the Distinct above.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _live = new(StringComparer.Ordinal);

    /// <summary>Runtime agent ids currently mid-cycle — the panel's liveness overlay.</summary>
    public IReadOnlyList<string> RunningAgentIds() => _live.Values.Distinct(StringComparer.Ordinal).ToList();

    public int SubscriberCount => _lanes.Count;

    /// <summary>
    /// Opens a lane that receives every event for <paramref name="agentId"/> (all
    /// events when the agent is null). A fixed backpressure policy — a panel that falls
    /// behind loses its oldest events, never the agent's latest state.
    /// </summary>
    public (Guid Token, IAsyncEnumerable<AgentExecutionEvent> Events) Subscribe(
        string? agentId = null,
        int capacity = DefaultCapacity,
        CancellationToken cancellationToken = default)
    {
        // With DropOldest, TryWrite never fails on a full lane, so Publish never waits on a slow
        // reader. SingleWriter is false because Publish can run on several threads at once.
        var channel = Channel.CreateBounded<AgentExecutionEvent>(new BoundedChannelOptions(capacity)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = true,
            SingleWriter = false,
        });

        var token = Guid.NewGuid();
        // The lane is registered before the enumerable is returned, so events published before the
        // caller starts reading are buffered, up to capacity.
        _lanes[token] = new Lane(agentId, channel);
        return (token, Drain(token, channel, cancellationToken));
    }

    public void Unsubscribe(Guid token)
    {
        if (_lanes.TryRemove(token, out var lane))
            lane.Channel.Writer.TryComplete();
    }

    public void Publish(AgentExecutionEvent evt)
    {
        ArgumentNullException.ThrowIfNull(evt);
        switch (evt.Type)
        {
            case "started":
                // A repeated "started" for the same execution id overwrites its agent id.
                _live[evt.ExecutionId] = evt.AgentId;
                break;
            case "completed":
            case "unfulfilled":
            case "failed":
                _live.TryRemove(evt.ExecutionId, out _);
                break;
        }

        // Enumeration tolerates concurrent Subscribe and Unsubscribe; a lane added during this
        // loop may miss this event.
        foreach (var (_, lane) in _lanes)
        {
            if (lane.AgentId is null || string.Equals(lane.AgentId, evt.AgentId, StringComparison.Ordinal))
                lane.Channel.Writer.TryWrite(evt);
        }
    }

    /// <summary>Clears <paramref name="agentId"/>'s running executions and completes every lane following it — its session is closing.</summary>
    public void CloseAgent(string agentId)
    {
        foreach (var (id, lane) in _live)
        {
            // Removing entries while enumerating a ConcurrentDictionary is allowed.
            if (string.Equals(lane, agentId, StringComparison.Ordinal))
                _live.TryRemove(id, out _);
        }
        foreach (var (token, lane) in _lanes)
        {
            if (string.Equals(lane.AgentId, agentId, StringComparison.Ordinal))
                Unsubscribe(token);
        }
    }

    private sealed record Lane(string? AgentId, Channel<AgentExecutionEvent> Channel);

    private async IAsyncEnumerable<AgentExecutionEvent> Drain(
        Guid token,
        Channel<AgentExecutionEvent> channel,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        try
        {
            await foreach (var evt in channel.Reader.ReadAllAsync(cancellationToken))
                yield return evt;
        }
        finally
        {
            // Runs when the consumer stops early, cancels, or the lane completes. A second
            // Unsubscribe is a no-op because TryRemove finds nothing.
            Unsubscribe(token);
        }
    }
}
