using System.Runtime.CompilerServices;
using DalraDex.Agent.Turns;
using Microsoft.Extensions.AI;

namespace DalraDex.Cli.Infrastructure;

/// <summary>
/// Retries a chat call once with reasoning turned <b>off</b> when the completion came back
/// completely empty (no text, no tool call). Once an earlier round-trip has burned its budget,
/// it keeps reasoning off for the rest of the turn.
/// </summary>
/// <remarks>
/// <para>
/// LM Studio can cap a single completion at its context slot
/// (<c>finish_reason=length</c>) while every token it streamed was an internal reasoning
/// chunk. The IronHive OpenAI driver forwards those chunks nowhere — it only acts on text
/// and tool-call chunks — so the call surfaces as an empty text result. The caller then
/// finds no tool call and treats the model as having finished. The answer then fails its
/// validation or coverage findings as "not yet met", with nothing to show for it.
/// </para>
/// <para>
/// Two burn sources reach this client, both with the reasoning-only signature documented
/// in <see cref="DalraDex.Agent.Turns.ReasoningBurnState"/>. In the first, the call's own
/// completion came back empty with reasoning on (the original case). In the second,
/// an earlier round-trip on the same turn was already marked as burned. In that case every
/// following round-trip of the turn runs with reasoning off, so it does not burn its budget
/// the same way.
/// </para>
/// <para>
/// The retry uses the same messages, so any tool calls already executed — file reads, or a
/// just-applied edit approved through the permission broker — are not repeated. It sets
/// <c>Reasoning.Effort = None</c>. Both the buffered and the <i>streaming</i> path are handled.
/// </para>
/// <para>
/// A completion that produced any text or tool call is passed through unchanged. Only an
/// entirely empty completion is retried, and a request whose options already pin reasoning
/// off is never retried.
/// </para>
/// <para>
/// Cancellation and exceptions propagate unchanged: a cancelled call stays cancelled and is
/// never retried.
/// </para>
/// </remarks>
internal sealed class EmptyCompletionRetryClient : DelegatingChatClient
{
    private readonly Action<string> _write;

    public EmptyCompletionRetryClient(IChatClient inner, Action<string>? write = null)
        : base(inner)
    {
        _write = write ?? (line => Console.Error.WriteLine(line));
    }

    /// <summary>Whether the request options already pin reasoning off (retry would be pointless).</summary>
    internal static bool ReasoningAlreadyOff(ChatOptions? options) =>
        options?.Reasoning?.Effort == ReasoningEffort.None;

    /// <summary>Clones <paramref name="options"/> with reasoning forced off (the cold retry).</summary>
    internal static ChatOptions WithReasoningOff(ChatOptions? options)
    {
        ChatOptions retry = options?.Clone() ?? new ChatOptions();
        retry.Reasoning = new ReasoningOptions { Effort = ReasoningEffort.None };
        return retry;
    }

    private static bool IsEmpty(int textChars, int toolCalls) => textChars == 0 && toolCalls == 0;

    public override async Task<ChatResponse> GetResponseAsync(
        IEnumerable<ChatMessage> messages,
        ChatOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        // An earlier round-trip on this turn produced reasoning-only output.
        // Another reasoning-on round-trip would just burn its budget the same way,
        // so the redo runs cold and this one is not probed at all.
        ReasoningBurnState? turn = ReasoningBurnState.TryGet(options);
        if (turn is not null && turn.Burned && !ReasoningAlreadyOff(options))
        {
            LogKeptOff(turn);
            return await base.GetResponseAsync(messages, WithReasoningOff(options), cancellationToken)
                .ConfigureAwait(false);
        }

        ChatResponse response = await base.GetResponseAsync(messages, options, cancellationToken)
            .ConfigureAwait(false);

        if (ReasoningAlreadyOff(options))
        {
            return response;   // already cold; a further retry would be pointless
        }

        (int textChars, int toolCalls) = Count(response.Messages.SelectMany(m => m.Contents));
        if (!IsEmpty(textChars, toolCalls))
        {
            return response;   // the completion produced something; nothing to recover
        }

        // The empty completion marks the burn on the per-turn state from this probe alone.
        // Later round-trips of the turn then stay cold, whether or not anything else
        // has wrapped the pipeline.
        ChatFinishReason? finishReason = response.FinishReason;
        turn?.MarkBurned(finishReason?.Value);

        Log(finishReason?.Value);
        return await base.GetResponseAsync(messages, WithReasoningOff(options), cancellationToken)
            .ConfigureAwait(false);
    }

    public override async IAsyncEnumerable<ChatResponseUpdate> GetStreamingResponseAsync(
        IEnumerable<ChatMessage> messages,
        ChatOptions? options = null,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // See GetResponseAsync.
        ReasoningBurnState? turn = ReasoningBurnState.TryGet(options);
        if (turn is not null && turn.Burned && !ReasoningAlreadyOff(options))
        {
            LogKeptOff(turn);
            await foreach (ChatResponseUpdate update in base.GetStreamingResponseAsync(
                messages, WithReasoningOff(options), cancellationToken).ConfigureAwait(false))
            {
                yield return update;
            }
            yield break;
        }

        int textChars = 0, toolCalls = 0;
        string? finishReason = null;
        await foreach (ChatResponseUpdate update in base.GetStreamingResponseAsync(
            messages, options, cancellationToken).ConfigureAwait(false))
        {
            if (update.FinishReason is { } finish)
            {
                finishReason = finish.Value;
            }
            (int deltaText, int deltaCalls) = Count(update.Contents);
            textChars += deltaText;
            toolCalls += deltaCalls;
            yield return update;
        }

        if (ReasoningAlreadyOff(options) || !IsEmpty(textChars, toolCalls))
        {
            yield break;
        }

        // The empty stream marks the burn on the per-turn state; see GetResponseAsync.
        turn?.MarkBurned(finishReason);

        Log(finishReason);
        await foreach (ChatResponseUpdate update in base.GetStreamingResponseAsync(
            messages, WithReasoningOff(options), cancellationToken).ConfigureAwait(false))
        {
            yield return update;
        }
    }

    /// <summary>Centralises the kept-off log line.</summary>
    private void LogKeptOff(ReasoningBurnState turn)
    {
        try
        {
            _write($"[dalradex:diag] reasoning kept off for the rest of this turn — an earlier round-trip burned its budget (finish={turn.FinishReason ?? "n/a"})");
        }
        catch (IOException)
        {
            // best-effort diagnostic; a failing stderr write must not change the call's outcome
        }
    }

    private static (int TextChars, int ToolCalls) Count(IEnumerable<AIContent> contents)
    {
        int textChars = 0, toolCalls = 0;
        foreach (AIContent content in contents)
        {
            switch (content)
            {
                case TextContent text:
                    textChars += text.Text?.Length ?? 0;
                    break;
                case FunctionCallContent:
                    toolCalls++;
                    break;
            }
        }
        return (textChars, toolCalls);
    }

    private void Log(string? finishReason)
    {
        try
        {
            _write($"[dalradex:WARN] empty completion (finish={finishReason ?? "n/a"}) — retrying this call once with reasoning off (HD-122)");
        }
        catch (IOException)
        {
            // best-effort diagnostic; a failing stderr write must not change the call's outcome
        }
        catch (ObjectDisposedException)
        {
            // the console may be torn down during process shutdown
        }
    }
}
