using DalraDex.Agent.Server;
using DalraDex.Agent.Turns;
using IronHive.Agent.Loop;
using MelnoTro.Host.Protocol;
using System.Threading.Channels;

namespace DalraDex.Cli.Infrastructure;

internal static class TurnStream
{
    // A turn that never completed, as opposed to one that answered badly. The tags are
    // `context_overflow`, `local_model_unavailable` and `step_limit_reached`; any other failure
    // yields no tag.
    internal static string? UnfulfilledReason(Exception streamError)
    {
        // Checked in this order: overflow first, then a local route that needs a person, then the
        // step limit.
        if (ContextOverflowFailure.Find(streamError).HasValue) return "context_overflow";
        if (LocalRouteFailure.Find(streamError) is { NeedsPerson: true }) return "local_model_unavailable";
        return ErrorMessageSanitizer.IsStepLimit(streamError) ? "step_limit_reached" : null;
    }

    public static async IAsyncEnumerable<ServerEvent> RunAsync(
        IAsyncEnumerable<AgentResponseChunk> chunkSource,
        ChannelReader<ToolInvocationEvent> toolReader,
        ThinkingTagParser thinkParser,
        TurnEventMerge.MergeCounters counters,
        string logPrefix,
        string? modelSpec,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct,
        Func<string, CancellationToken, Task>? onAnswerFailed = null,
        Func<string, CancellationToken, Task>? onUnfulfilled = null)
    {
        // The enumerator is driven by hand so MoveNextAsync can sit in a try with a catch, which
        // cannot contain a yield.
        await using var e = TurnEventMerge.MergeAsync(chunkSource, toolReader, thinkParser, counters, ct)
            .GetAsyncEnumerator(ct);
        while (true)
        {
            ServerEvent? current = null;
            bool hasNext = false;
            Exception? moveError = null;
            try
            {
                // Only the move is guarded; exceptions thrown by the consumer are never caught
                // here.
                hasNext = await e.MoveNextAsync();
                if (hasNext) current = e.Current;
            }
            catch (Exception ex) when (ex is not OperationCanceledException
                                       || TurnFailureEvent.IsUnrequestedCancellation(ex, ct))
            {
                moveError = ex;
            }
            if (moveError is not null)
            {
                await Console.Error.WriteLineAsync(
                    $"[{logPrefix}] Streaming generation failed (model={modelSpec ?? "default"}): {StderrExceptionFormat.OneLine(moveError)}");
                // Record the answer stage's own failure as soon as it happens, before
                // the `unfulfilled` report below.
                if (onAnswerFailed is not null)
                {
                    var answerReason = ErrorMessageSanitizer.AnswerStageFailureReason(moveError);
                    // The answer-stage reason may be null, in which case that callback is skipped.
                    if (answerReason is not null) await onAnswerFailed(answerReason, ct);
                }
                // Reported through the injected callback before the `failure` event is
                // yielded.
                if (onUnfulfilled is not null)
                {
                    var reason = UnfulfilledReason(moveError);
                    // Only the three reasons named by UnfulfilledReason are reported; other
                    // failures skip the callback.
                    if (reason is not null) await onUnfulfilled(reason, ct);
                }
                // The failure event is always the last event; the tail flush and the tool-call
                // check below run only on a clean end.
                yield return TurnFailureEvent.For(moveError, ct);
                yield break;
            }
            if (!hasNext) break;
            // current was set whenever hasNext is true.
            yield return current!;
        }
        // Flush tail events held back by the thinking-tag parser.
        foreach (var tail in TurnEventMerge.FlushTail(thinkParser, counters)) yield return tail;
        // A tool call that was announced but never received arguments nor completed.
        // Written to stderr so it does not corrupt the response body.
        if (counters.ToolCall > 0 && counters.ToolCallArg == 0 && counters.ToolEnd == 0)
        {
            await Console.Error.WriteLineAsync(
                $"[dalradex:WARN] ISSUE-042: toolCall={counters.ToolCall} but toolCallArg=0 and toolEnd=0 — " +
                $"model started a tool call but no arguments were streamed and tool never completed (model={modelSpec ?? "default"}, thinking={counters.Thinking}). " +
                $"Possible cause: non-streaming provider or unexpected stream termination.");
        }
    }
}
