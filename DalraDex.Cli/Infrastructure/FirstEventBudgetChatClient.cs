/*
 * Wraps a streaming chat client so the first update must arrive within a time budget, or the
 * stream fails with ProviderSilentException naming the provider. Only the first MoveNextAsync
 * races a delay; later updates pass straight through with no timeout. On exit, the enumerator, any
 * unfinished first move and the linked token source go to a shared release step.
 */
using DalraDex.Async;
using DalraDex.Llm;
using Microsoft.Extensions.AI;
using System.Runtime.CompilerServices;

namespace DalraDex.Cli.Infrastructure;

internal sealed class FirstEventBudgetChatClient(
    IChatClient inner,
    TimeSpan budget,
    string provider) : DelegatingChatClient(inner)
{
    public override async IAsyncEnumerable<ChatResponseUpdate> GetStreamingResponseAsync(
        IEnumerable<ChatMessage> messages,
        ChatOptions? options = null,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Gives the inner stream its own token, linked to the caller's, which is then handed to
        // the release step.
        using var streamCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var enumerator = base
            .GetStreamingResponseAsync(messages, options, streamCts.Token)
            .GetAsyncEnumerator(streamCts.Token);
        Task<bool>? firstMove = null;
        try
        {
            {
                firstMove = enumerator.MoveNextAsync().AsTask();
                var firstDelay = Task.Delay(budget, cancellationToken);
                var completed = await Task.WhenAny(firstMove, firstDelay).ConfigureAwait(false);
                if (!ReferenceEquals(completed, firstMove))
                {
                    // The delay won, so caller cancellation surfaces as cancellation; otherwise
                    // the budget ran out.
                    cancellationToken.ThrowIfCancellationRequested();
                    throw new ProviderSilentException(provider, budget);
                }

                if (!await firstMove.ConfigureAwait(false))
                    yield break;
                // Cleared once finished, so the release step gets a first move only while it is
                // still running, as after a timeout.
                firstMove = null;
                yield return enumerator.Current;
            }
            while (await enumerator.MoveNextAsync().ConfigureAwait(false))
            {
                yield return enumerator.Current;
            }
        }
        finally
        {
            await AsyncEnumeratorRelease.DisposeAsync(enumerator, firstMove, streamCts).ConfigureAwait(false);
        }
    }
}
