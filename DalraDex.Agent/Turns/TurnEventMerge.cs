using System.Globalization;
using System.Text.Json;
using DalraDex.Agent.Server;
using IronHive.Agent.Loop;
using IronHive.Agent.Mode;
using MelnoTro.Host.Protocol;

namespace DalraDex.Agent.Turns;

/// <summary>
/// Merges the sampler's chunk stream and the executor's tool events into one
/// <see cref="ServerEvent"/> stream. Taking an <see cref="IAsyncEnumerable{T}"/> of
/// chunks and a <see cref="System.Threading.Channels.ChannelReader{T}"/> of tool
/// events keeps the merge independent of any sampling or tool backend.
/// </summary>
public static class TurnEventMerge
{
    /// <summary>
    /// Interleaving merge of <see cref="AgentResponseChunk"/>s (from the sampler) and
    /// <see cref="ToolInvocationEvent"/>s (from the executor's Channel) into a single
    /// <see cref="ServerEvent"/> stream. Events are emitted in the order the two
    /// sources become ready.
    /// </summary>
    public static async IAsyncEnumerable<ServerEvent> MergeAsync(
        IAsyncEnumerable<AgentResponseChunk> chunkSource,
        System.Threading.Channels.ChannelReader<ToolInvocationEvent> toolReader,
        ThinkingTagParser thinkParser,
        MergeCounters counters,
        [System.Runtime.CompilerServices.EnumeratorCancellation]
        CancellationToken ct)
    {
        // Linked cts so the chunk enumerator can be cancelled when the merge is released.
        using var mergeCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var chunkEnum = chunkSource.GetAsyncEnumerator(mergeCts.Token);
        // This is declared outside the try so that finally can hand any MoveNextAsync still in
        // flight to the release helper along with the enumerator.
        Task<bool>? pendingChunk = null;
        try
        {
            ValueTask<bool> primeChunk = chunkEnum.MoveNextAsync();
            // A ValueTask may be awaited only once, and WhenAny needs a Task. It is converted once
            // here, and the same Task is both raced and awaited.
            pendingChunk = primeChunk.AsTask();
            ValueTask<bool> primeTool = toolReader.WaitToReadAsync(ct);
            Task<bool> pendingTool = primeTool.AsTask();

            while (true)
            {
                var winner = await Task.WhenAny(pendingChunk, pendingTool);

                if (ReferenceEquals(winner, pendingTool))
                {
                    if (await pendingTool)
                    {
                        // Everything already queued is drained before waiting again. Events other
                        // than ToolInvocationCompleted produce no output here.
                        while (toolReader.TryRead(out var evt))
                        {
                            if (evt is not ToolInvocationCompleted completed) continue;
                            foreach (var endEvt in ToolEnded(completed, counters))
                                yield return endEvt;
                        }
                        pendingTool = toolReader.WaitToReadAsync(ct).AsTask();
                    }
                    else
                    {
                        // When the channel completes, a task that never finishes takes the place
                        // of the tool wait. WhenAny then keeps waiting on chunks only, instead of
                        // returning the same completed false task on every pass and spinning.
                        pendingTool = new TaskCompletionSource<bool>().Task;
                    }
                    continue;
                }

                // The end of the chunk stream ends the merge even if the tool channel is still
                // open. Tool events that arrive after this drain are not emitted by this method.
                if (!await pendingChunk)
                {
                    // Source exhausted — sampler finished. Drain any tool events
                    // still queued in the Channel.
                    while (toolReader.TryRead(out var leftover))
                    {
                        if (leftover is not ToolInvocationCompleted completed) continue;
                        foreach (var leftoverEvt in ToolEnded(completed, counters))
                            yield return leftoverEvt;
                    }
                    yield break;
                }

                // A chunk can carry several parts. They are emitted in a fixed order: thinking,
                // then text, then any tool start.
                var chunk = chunkEnum.Current;
                counters.Total++;
                if (chunk.ThinkingDelta != null)
                {
                    counters.Thinking++;
                    yield return new ThinkingDeltaEvent(chunk.ThinkingDelta);
                }
                if (chunk.TextDelta != null)
                {
                    counters.Text++;
                    if (counters.FirstTextDeltaMs is null)
                        counters.FirstTextDeltaMs = counters.ElapsedMs();
                    // Text deltas ride sampler chunk boundaries, which can split a
                    // <think> tag across chunks. Route through the merge's parser so
                    // a split inline block still becomes a thinking delta.
                    foreach (var (isThinking, text) in thinkParser.Process(chunk.TextDelta))
                        yield return isThinking
                            ? new ThinkingDeltaEvent(text)
                            : new TextDeltaEvent(text);
                }
                // Last-writer-wins: the most recent addendum is emitted by FlushTail.
                if (chunk.Addendum != null)
                {
                    counters.Addendum = chunk.Addendum;
                }
                // Capture the sampler-reported stop reason. Last-writer-wins:
                // only chunks that carry a turn record update it.
                var chunkTurn = chunk.Turn;
                if (chunkTurn is not null)
                {
                    counters.StopReason = chunkTurn.StopReason;
                }
                // Streaming tool-call chunks. A delta with a name starts a
                // tool call; the rest extend its argument buffer.
                var tcDelta = chunk.ToolCallDelta;
                if (tcDelta is not null)
                {
                    if (tcDelta.NameDelta is not null)
                    {
                        counters.ToolCall++;
                        // The start time is recorded even when BuildToolStartEvent returns null
                        // and no start event is emitted.
                        counters.ToolStartMs.Add(counters.ElapsedMs());
                        var startEvt = ToolEventMapping.BuildToolStartEvent(tcDelta, null);
                        if (startEvt is not null)
                            yield return startEvt;
                    }
                    else
                    {
                        counters.ToolCallArg++;
                    }
                }

                // The enumerator advances only after the current chunk has been handled, because
                // Current is read from it above.
                pendingChunk = chunkEnum.MoveNextAsync().AsTask();
            }
        }
        finally
        {
            // Release the enumerator together with its pending MoveNextAsync and
            // the linked cts.
            await DalraDex.Async.AsyncEnumeratorRelease.DisposeAsync(chunkEnum, pendingChunk, mergeCts);
        }
    }

    /// <summary>
    /// Mutable counters the merge updates as it pumps events. Read at the end
    /// of the turn for its summary.
    /// </summary>
    public sealed class MergeCounters
    {
        public int Total { get; set; }
        public int Text { get; set; }
        public int ToolCall { get; set; }
        public int ToolCallArg { get; set; }
        public int Thinking { get; set; }
        public int ToolEnd { get; set; }
        /// <summary>
        /// Tool names in completion order. Joined into
        /// <see cref="ToolNamesSummary"/> as <c>tools=a,b,c</c>.
        /// </summary>
        public List<string> ToolNames { get; } = new();

        /// <summary>
        /// Names of tools that completed without
        /// <see cref="ToolInvocationCompleted.IsError"/>, in completion order.
        /// </summary>
        public List<string> SuccessfulToolNames { get; } = new();

        /// <summary>
        /// Timing in ms since these counters were created: when each tool call
        /// started streaming and when each tool completed.
        /// </summary>
        public List<long> ToolStartMs { get; } = new();
        public List<long> ToolEndMs { get; } = new();
        /// <summary>
        /// Latest addendum reported by the sampler; emitted by
        /// <see cref="FlushTail"/>.
        /// </summary>
        public string? Addendum { get; set; }
        /// <summary>
        /// Name of the last completed tool that stopped the loop.
        /// </summary>
        public string? LoopStoppedTool { get; set; }
        /// <summary>
        /// Sampler-reported stop reason captured from
        /// <see cref="IronHive.Agent.Loop.TurnRecord.StopReason"/>.
        /// Last-writer-wins when several chunks carry a turn record.
        /// </summary>
        public TurnStopReason? StopReason { get; set; }

        /// <summary>
        /// The leading space lets this be appended straight to a log line. It is empty when no tool
        /// completed.
        /// </summary>
        public string ToolNamesSummary =>
            ToolNames.Count == 0 ? "" : $" tools={string.Join(",", ToolNames)}";

        public long? FirstTextDeltaMs { get; set; }

        public long ElapsedMs() =>
            (long)System.Diagnostics.Stopwatch.GetElapsedTime(_startTs).TotalMilliseconds;

        /// <summary>
        /// "-" marks a turn in which no text delta arrived.
        /// </summary>
        public string TimingSummary =>
            $" firstTextMs={FirstTextDeltaMs?.ToString(CultureInfo.InvariantCulture) ?? "-"}" +
            $" toolStartMs=[{string.Join(",", ToolStartMs)}]" +
            $" toolEndMs=[{string.Join(",", ToolEndMs)}]";

        /// <summary>
        /// The start timestamp is taken at construction, so every recorded time is relative to when
        /// these counters were created. ElapsedMs truncates to whole milliseconds.
        /// </summary>
        private readonly long _startTs = System.Diagnostics.Stopwatch.GetTimestamp();
    }

    /// <summary>
    /// Call this once the merge has finished. It emits text the parser is still holding and the
    /// final addendum, neither of which the merge emits itself.
    /// </summary>
    public static IEnumerable<ServerEvent> FlushTail(
        ThinkingTagParser thinkParser,
        MergeCounters counters)
    {
        foreach (var (isThinking, text) in thinkParser.Flush())
        {
            yield return isThinking
                ? new ThinkingDeltaEvent(text)
                : new TextDeltaEvent(text);
        }

        var pendingAddendum = counters.Addendum;
        // An empty addendum produces no event.
        if (pendingAddendum is not null && pendingAddendum.Length > 0)
        {
            yield return new AddendumEvent(pendingAddendum);
        }
    }

    /// <summary>
    /// Explicit codes do not always follow the enum names (UserRejected gives "rejected", Timeout
    /// gives "timed_out"). Kinds not listed fall back to snake case, e.g. a kind named FooBar
    /// becomes "foo_bar".
    /// </summary>
    internal static string RefusalCode(ToolCallRefusalKind kind) => kind switch
    {
        ToolCallRefusalKind.Denied => "denied",
        ToolCallRefusalKind.ApprovalUnavailable => "approval_unavailable",
        ToolCallRefusalKind.UserRejected => "rejected",
        ToolCallRefusalKind.ResultWithheld => "result_withheld",
        ToolCallRefusalKind.InvalidArguments => "invalid_arguments",
        ToolCallRefusalKind.RepeatedCall => "repeated_call",
        ToolCallRefusalKind.RepeatedError => "repeated_error",
        ToolCallRefusalKind.RepeatedResult => "repeated_result",
        ToolCallRefusalKind.Timeout => "timed_out",
        ToolCallRefusalKind.UnknownTool => "unknown_tool",
        _ => JsonNamingPolicy.SnakeCaseLower.ConvertName(kind.ToString()),
    };

    internal static IEnumerable<ServerEvent> ToolEnded(
        ToolInvocationCompleted completed, MergeCounters counters)
    {
        counters.ToolEnd++;
        counters.ToolEndMs.Add(counters.ElapsedMs());
        counters.ToolNames.Add(completed.Tool);
        if (!completed.IsError)
            counters.SuccessfulToolNames.Add(completed.Tool);

        // Success is the inverse of IsError. A refused call reports a refusal code only when
        // Refusal is set.
        yield return new ToolEndEvent(
            completed.Tool,
            !completed.IsError,
            completed.Output,
            completed.CallId)
        {
            Refusal = completed.Refusal is null ? null : RefusalCode(completed.Refusal.Value),
            Stats = completed.Stats,
        };
        if (completed.StoppedLoop)
            counters.LoopStoppedTool = completed.Tool;
        if (!string.IsNullOrEmpty(completed.EndsTurnMessage))
        {
            // A turn-ending message is counted as a text delta and sent as plain text, without
            // going through the thinking parser.
            counters.Text++;
            yield return new TextDeltaEvent(completed.EndsTurnMessage);
        }
    }
}
