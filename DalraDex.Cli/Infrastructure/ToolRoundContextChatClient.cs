using System.Runtime.CompilerServices;
using Microsoft.Extensions.AI;

namespace DalraDex.Cli.Infrastructure;

/// <summary>
/// Sits under the tool loop, so each model round of a request passes through it: it numbers the rounds of the
/// request running on this flow (<see cref="Round"/>, 1 for the first), for the tools and diagnostics that run
/// inside the round.
/// </summary>
public sealed class ToolRoundContextChatClient(IChatClient inner) : DelegatingChatClient(inner)
{
    /// <summary>
    /// A mutable box instead of a plain int: an increment changes the box every flow already holds,
    /// without setting the AsyncLocal again.
    /// </summary>
    private static readonly AsyncLocal<StrongBox<int>?> s_round = new();

    /// <summary>The round of the request running on this flow; 0 outside one.</summary>
    public static int Round => s_round.Value?.Value ?? 0;

    private static void NextRound()
    {
        // A flow with no box yet begins at round 1.
        if (s_round.Value is { } box)
            box.Value++;
        else
            s_round.Value = new StrongBox<int>(1);
    }

    public override Task<ChatResponse> GetResponseAsync(IEnumerable<ChatMessage> messages, ChatOptions? options = null, CancellationToken cancellationToken = default)
    {
        // Counted before delegating, so code run inside this round reads its number.
        NextRound();
        return base.GetResponseAsync(messages, options, cancellationToken);
    }

    public override IAsyncEnumerable<ChatResponseUpdate> GetStreamingResponseAsync(IEnumerable<ChatMessage> messages, ChatOptions? options = null, CancellationToken cancellationToken = default)
    {
        // Counted when the call is made, not when the stream is first enumerated.
        NextRound();
        return base.GetStreamingResponseAsync(messages, options, cancellationToken);
    }
}
