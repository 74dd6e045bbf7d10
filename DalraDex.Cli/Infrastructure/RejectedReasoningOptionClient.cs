using System.Net;
using System.Net.Http;
using IronHive.Abstractions.Exceptions;
using Microsoft.Extensions.AI;

namespace DalraDex.Cli.Infrastructure;

/// <summary>
/// Middleware that retries without <see cref="ChatOptions.Reasoning"/> when the target endpoint rejects
/// the parameter (for example, <c>reasoning_effort must be an enum type : [high,low,minimal,medium]</c>),
/// and remembers the answer for the rest of the process. An upstream agent still sends the parameter every turn
/// and therefore cannot reach an endpoint that does not expose it; once this happens there is no reason to pay the
/// failed request plus its retry on every single turn, so later requests go out without it.
/// </summary>
/// <remarks>
/// Only a 400 whose text names the reasoning-effort parameter is recognised. A 400 about anything
/// else, or a connection failure, is never mistaken for this and propagates unchanged.
/// </remarks>
internal sealed class RejectedReasoningOptionClient : DelegatingChatClient
{
    private readonly Action<string> _write;
    /// <summary>
    /// Volatile so that concurrent requests see the flag one of them sets. A request already past
    /// its check may still send the parameter once.
    /// </summary>
    private volatile bool _omitReasoning;

    public RejectedReasoningOptionClient(IChatClient inner, Action<string>? write = null) : base(inner)
    {
        _write = write ?? (line => Console.Error.WriteLine(line));
    }

    /// <summary>True once an endpoint has been seen to reject the reasoning parameter.</summary>
    internal bool OmitsReasoning => _omitReasoning;

    public override async Task<ChatResponse> GetResponseAsync(IEnumerable<ChatMessage> messages, ChatOptions? options = null, CancellationToken cancellationToken = default)
    {
        // Materialised once so the retry can send the same messages again; a lazy sequence might
        // not enumerate twice.
        var list = messages as IList<ChatMessage> ?? messages.ToList();
        if (!Carries(options))
            return await base.GetResponseAsync(list, Strip(options), cancellationToken).ConfigureAwait(false);
        try
        {
            return await base.GetResponseAsync(list, options, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (NamesTheReasoningParameter(ex))
        {
            Learn(ex);
            // The retry is unguarded, so a second failure reaches the caller.
            return await base.GetResponseAsync(list, Strip(options), cancellationToken).ConfigureAwait(false);
        }
    }

    /// <remarks>
    /// The rejection surfaces on the first pull rather than around the synchronous call that returns the enumerable.
    /// </remarks>
    public override async IAsyncEnumerable<ChatResponseUpdate> GetStreamingResponseAsync(IEnumerable<ChatMessage> messages, ChatOptions? options = null, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var list = messages as IList<ChatMessage> ?? messages.ToList();
        if (Carries(options))
        {
            await using (var enumerator = base.GetStreamingResponseAsync(list, options, cancellationToken).GetAsyncEnumerator(cancellationToken))
            {
                var rejected = false;
                bool have;
                try
                {
                    // Only the first pull is guarded. Once updates have been yielded, a retry
                    // would repeat output to the caller, so later failures propagate unchanged.
                    have = await enumerator.MoveNextAsync().ConfigureAwait(false);
                }
                catch (Exception ex) when (NamesTheReasoningParameter(ex))
                {
                    Learn(ex);
                    have = false;
                    // C# forbids yield return inside a try that has a catch, so the outcome is
                    // recorded here and the streaming happens outside the try.
                    rejected = true;
                }
                if (!rejected)
                {
                    while (have)
                    {
                        yield return enumerator.Current;
                        have = await enumerator.MoveNextAsync().ConfigureAwait(false);
                    }
                    yield break;
                }
            }
        }
        // Reached when there is no reasoning option, when it is already omitted, or after the
        // first pull was rejected.
        await foreach (var update in base.GetStreamingResponseAsync(list, Strip(options), cancellationToken).ConfigureAwait(false))
            yield return update;
    }

    /// <summary>
    /// True when there is a reasoning option and it should still be sent.
    /// </summary>
    private bool Carries(ChatOptions? options) => options?.Reasoning is not null && !_omitReasoning;

    private static ChatOptions? Strip(ChatOptions? options)
    {
        if (options?.Reasoning is null) return options;
        // Cloned so the caller's options keep Reasoning; callers may reuse one instance for every
        // turn.
        var without = options.Clone();
        without.Reasoning = null;
        return without;
    }

    private void Learn(Exception ex)
    {
        // Once the flag is set, later rejections return without writing the warning again.
        if (_omitReasoning) return;
        _omitReasoning = true;
        // diagnostics go to stderr by default — in this tool stdout is data (the final answer, JSON, ...).
        _write("[dalradex:WARN] this endpoint rejects the reasoning parameter (HTTP 400, " + ex.GetType().Name + "); retrying without it and not sending it again to this endpoint");
    }

    /// <summary>
    /// True for an HTTP 400 whose text names the reasoning-effort parameter, for example
    /// <c>reasoning_effort must be an enum type : [high,low,...]</c>.
    /// </summary>
    internal static bool NamesTheReasoningParameter(Exception ex)
    {
        var text = ex switch
        {
            ProviderHttpException { StatusCode: HttpStatusCode.BadRequest } ph => (ph.ResponseBody ?? string.Empty) + " " + ph.Message,
            HttpRequestException { StatusCode: HttpStatusCode.BadRequest } hr => hr.Message,
            _ => null
        };
        return text is not null && (Names(text));
    }

    private static bool Names(string text)
        => text.Contains("reasoning_effort", StringComparison.OrdinalIgnoreCase)
        || text.Contains("reasoning effort", StringComparison.OrdinalIgnoreCase);
}
