using System.Text;
using DalraDex.Agent.Diagnostics;
using DalraDex.Agent.Tools;
using Microsoft.Extensions.AI;

namespace DalraDex.Cli.Infrastructure;

/// <summary>
/// Catches tool-call markup at the top of the pipeline, before the agent's loop and event stream are
/// committed. When an answer is nothing but the dropped tool-call markup and
/// nothing else came out of it, the call is issued once more with reasoning off and no tools. The
/// retry's answer is what the caller sees; a second markup-only answer is reported as an error rather
/// than the raw markup. Per-call state - no singleton.
///
/// <para>A markup-only answer to a tool-less round trip in the middle of a tool loop is reported as
/// <see cref="StepLimitReachedException"/>, which is exactly what running out of steps would have
/// said.</para>
/// </summary>
internal sealed class LeakedToolCallRetryClient : DelegatingChatClient
{
    internal const string ReportCategory = "leaked_tool_call_answer";
    internal const string StepLimitReportCategory = "step_limit_reached";

    private readonly Action<string> _write;
    private readonly IDefensiveEventReporter? _reporter;

    public LeakedToolCallRetryClient(IChatClient inner, IDefensiveEventReporter? reporter = null,
        Action<string>? write = null)
        : base(inner)
    {
        _reporter = reporter;
        _write = write ?? (line => Console.Error.WriteLine(line));
    }

    /// <summary>
    /// The retry's request. No tools, so the model has nothing to spell a call with and has to write
    /// prose; no reasoning, so it answers the question rather than re-deriving why it will not call.
    /// </summary>
    internal static ChatOptions WithoutToolsAndReasoning(ChatOptions options)
    {
        // Tools and ToolMode are both cleared so the retry offers nothing the model could spell a
        // call with.
        var retry = EmptyCompletionRetryClient.WithReasoningOff(options);
        retry.Tools = null;
        retry.ToolMode = null;
        return retry;
    }

    public override async Task<ChatResponse> GetResponseAsync(IEnumerable<ChatMessage> messages,
        ChatOptions? options = null, CancellationToken cancellationToken = default)
    {
        var response = await base.GetResponseAsync(messages, options, cancellationToken).ConfigureAwait(false);

        // A real function call anywhere in the response means it is not a leak, whatever its text
        // says.
        var contents = response.Messages.SelectMany(m => m.Contents);
        var droppedMarkup = DroppedMarkup(response.AdditionalProperties);
        if (!IsLeak(contents, droppedMarkup))
        {
            return response;
        }

        // A tool-less round trip inside a loop already offered no tools, so a retry would change
        // little. It is reported as the step limit instead.
        if (IsStepLimitCall(messages, options))
        {
            await ReportStepLimitAsync(response.FinishReason?.Value, cancellationToken).ConfigureAwait(false);
            throw new StepLimitReachedException();
        }

        // Attempt 1 is reported before the retry, so the warning appears even if the retry throws.
        await ReportAsync(1, response.FinishReason?.Value, droppedMarkup, cancellationToken).ConfigureAwait(false);
        var retry = await base.GetResponseAsync(messages, WithoutToolsAndReasoning(options), cancellationToken)
            .ConfigureAwait(false);
        var retryDroppedMarkup = DroppedMarkup(retry.AdditionalProperties);
        if (!IsLeak(retry.Messages.SelectMany(m => m.Contents), retryDroppedMarkup))
        {
            return retry;
        }

        await ReportAsync(2, retry.FinishReason?.Value, retryDroppedMarkup, cancellationToken).ConfigureAwait(false);
        throw new LeakedToolCallMarkupException();
    }

    public override IAsyncEnumerable<ChatResponseUpdate> GetStreamingResponseAsync(
        IEnumerable<ChatMessage> messages, ChatOptions? options = null, CancellationToken cancellationToken = default)
        => StreamAttemptAsync(messages, options, 1, cancellationToken);

    /// <summary>
    /// Updates that may be markup are held back until the stream proves them one way or the other.
    /// Updates already yielded stay yielded, so only held ones can be suppressed.
    /// </summary>
    private async IAsyncEnumerable<ChatResponseUpdate> StreamAttemptAsync(IEnumerable<ChatMessage> messages,
        ChatOptions? options, int attempt, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var text = new StringBuilder();
        var buffered = new List<ChatResponseUpdate>();
        var toolCalls = 0;
        string? finishReason = null;
        string? droppedMarkup = null;

        await foreach (var update in base.GetStreamingResponseAsync(messages, options, cancellationToken).ConfigureAwait(false))
        {
            // Keeps the last non-null finish reason, since most updates carry none.
            finishReason = update.FinishReason?.Value ?? finishReason;
            var (chars, calls) = Count(update.Contents, text);
            toolCalls += calls;

            // An update flagged with dropped markup and no real call is always held, even if it
            // has no text.
            if (calls == 0 && DroppedMarkup(update.AdditionalProperties) is { } markup)
            {
                droppedMarkup = markup;
                buffered.Add(update);
                continue;
            }

            // A real call proves this is not a leak. Held updates go out first, in arrival order,
            // then this one.
            if (calls > 0)
            {
                foreach (var held in buffered)
                {
                    yield return held;
                }

                buffered.Clear();
                yield return update;
                continue;
            }

            // Once anything is held, every later update also goes through this check, so nothing
            // overtakes the held updates.
            if (chars > 0 || buffered.Count > 0)
            {
                // Holds while markup was dropped or the text so far could be the start of a
                // template, unless a real call has been seen.
                if ((droppedMarkup != null || LeakedToolCall.MayBeLeakInProgress(text.ToString())) && toolCalls == 0)
                {
                    buffered.Add(update);
                    continue;
                }

                foreach (var held in buffered)
                {
                    yield return held;
                }

                buffered.Clear();
                yield return update;
                continue;
            }

            // Updates with neither text nor calls, arriving while nothing is held, pass straight
            // through.
            yield return update;
        }

        // At the end of the stream, anything that turned out not to be a leak is released as it
        // was held.
        if (toolCalls > 0 || (droppedMarkup == null && !LeakedToolCall.ContainsLeakedTemplate(text.ToString())))
        {
            foreach (var update in buffered)
            {
                yield return update;
            }
            yield break;
        }

        // Only attempt 1 can be a step-limit call. The retry never offers tools, so on attempt 2
        // this check would always hold whenever the history has calls.
        if (attempt == 1 && IsStepLimitCall(messages, options))
        {
            await ReportStepLimitAsync(finishReason, cancellationToken).ConfigureAwait(false);
            throw new StepLimitReachedException();
        }

        await ReportAsync(attempt, finishReason, droppedMarkup, cancellationToken).ConfigureAwait(false);
        // The second leak is reported before throwing, so it is recorded even though the caller
        // sees only the exception.
        if (attempt >= 2)
        {
            throw new LeakedToolCallMarkupException();
        }

        // The retry's updates follow whatever attempt 1 already yielded.
        await foreach (var update in StreamAttemptAsync(messages, WithoutToolsAndReasoning(options), attempt + 1, cancellationToken).ConfigureAwait(false))
        {
            yield return update;
        }
    }

    /// <summary>
    /// Whether this is the tool-less round trip of a tool loop: no function declarations were offered,
    /// yet the conversation already holds function calls. A markup answer here means the step budget
    /// ran out with work left.
    /// </summary>
    internal static bool IsStepLimitCall(IEnumerable<ChatMessage> messages, ChatOptions? options)
        => options?.Tools?.Any(t => t is AIFunctionDeclaration) != true
           && messages.Any(m => m.Contents.Any(c => c is FunctionCallContent));

    /// <summary>
    /// A response is a leak when it carries no real tool call, yet either markup was dropped from it
    /// (<c>droppedMarkup</c> is present) or its text contains a markup template.
    /// </summary>
    internal static bool IsLeak(IEnumerable<AIContent> contents, string? droppedMarkup = null)
    {
        var text = new StringBuilder();
        var (_, calls) = Count(contents, text);
        // Dropped markup alone is enough, even when the response has no text at all.
        return calls == 0 && (droppedMarkup != null || LeakedToolCall.ContainsLeakedTemplate(text.ToString()));
    }

    /// <summary>
    /// A key that is present but holds null counts as no dropped markup.
    /// </summary>
    internal static string? DroppedMarkup(AdditionalPropertiesDictionary? properties)
        => properties?.TryGetValue("ironhive.invocation.dropped_call_markup", out var markup) == true && markup != null
            ? markup.ToString()
            : null;

    /// <summary>
    /// Counts the text characters and function calls in <paramref name="contents"/>, appending the
    /// text to <paramref name="text"/>.
    /// </summary>
    internal static (int Chars, int Calls) Count(IEnumerable<AIContent> contents, StringBuilder text)
    {
        var chars = 0;
        var calls = 0;
        foreach (var content in contents)
        {
            // Only non-null text is counted. Content other than text and function calls is
            // ignored.
            if (content is TextContent { Text: { } value })
            {
                chars += value.Length;
                text.Append(value);
                continue;
            }

            if (content is FunctionCallContent)
            {
                calls++;
            }
        }

        return (chars, calls);
    }

    /// <summary>
    /// Warns on stderr that the agent loop ran out of steps and reports it. Both are best effort.
    /// </summary>
    private async Task ReportStepLimitAsync(string? finishReason, CancellationToken ct)
    {
        // "n/a" stands in when the provider sent no finish reason.
        var reason = finishReason ?? "n/a";
        // The warning is a courtesy, not the fix: a consumer that closed stderr must not turn the
        // true outcome ("step limit reached, partial work") into a spurious provider failure.
        try
        {
            _write($"[dalradex:WARN] the agent loop ran out of steps with work left: its last, tool-less round trip answered with tool-call markup (finish={reason}) - reporting the turn as unfinished");
        }
        catch (IOException) { } // console detached
        catch (ObjectDisposedException) { } // console disposed
        if (_reporter == null)
        {
            return;
        }

        // Cancellation propagates; any other reporter failure becomes a warning.
        try
        {
            await _reporter.ReportAsync(StepLimitReportCategory, $"finish={reason}", ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A failed report must not mask the real outcome.
            _write($"[dalradex:WARN] step-limit report failed: {ex.GetType().Name}");
        }
    }

    /// <summary>
    /// Writes the leak warning to stderr rather than into the conversation and reports it. Telemetry
    /// is best-effort: a failed report must not mask the outcome the caller is about to see.
    /// </summary>
    private async Task ReportAsync(int attempt, string? finishReason, string? droppedMarkup,
        CancellationToken ct)
    {
        var reason = finishReason ?? "n/a";
        // The markup part is empty when none was dropped. For example, attempt 1 with finish
        // "stop" reports "attempt=1 finish=stop".
        var markup = droppedMarkup == null ? "" : $" markup={droppedMarkup}";
        var line = attempt == 1
            ? $"[dalradex:WARN] the answer is tool-call markup (finish={reason}{markup}) — retrying this call once with reasoning off and no tools (BUNDLED-CHAT-PROBE-1)"
            : $"[dalradex:WARN] the retry answered with tool-call markup again (finish={reason}{markup}) — reporting the turn as an error rather than showing the markup";
        try
        {
            _write(line);
        }
        catch (IOException) { } // console detached
        catch (ObjectDisposedException) { } // console disposed
        if (_reporter == null)
        {
            return;
        }

        try
        {
            await _reporter.ReportAsync(ReportCategory, $"attempt={attempt} finish={reason}{markup}", ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The fallback warning is guarded too, so a closed stderr cannot replace the outcome
            // with an I/O error.
            try { _write($"[dalradex:WARN] leaked_tool_call_answer report failed: {ex.GetType().Name}"); }
            catch (IOException) { } // console detached
            catch (ObjectDisposedException) { } // console disposed
        }
    }
}
