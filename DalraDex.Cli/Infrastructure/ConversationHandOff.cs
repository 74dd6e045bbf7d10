using IronHive.Agent.Loop;
using Microsoft.Extensions.AI;

namespace DalraDex.Cli.Infrastructure;

/// <summary>
/// Lets the agent change provider or chat model between two turns of one conversation — the user's
/// choice of mid-conversation hand-off from a limit screen (such as a hosted provider's rate-limit upgrade prompt).
/// </summary>
/// <remarks>
/// <para>
/// An IronHive agent loop is pinned to the provider it was built on
/// (<see cref="IAgentLoop"/>), so switching means building a new loop and moving the conversation onto it.
/// </para>
/// <para>
/// The move goes through IronHive's own history: the non-system turns of the current loop are copied
/// into <see cref="IAgentLoop.InitializeHistoryAsync"/> of the next one.
/// </para>
/// <list type="bullet">
/// <item>It is a handoff, not a resume — the next loop starts from the carried turns.</item>
/// <item>Only non-system turns move.</item>
/// <item>Moving a history between two <i>different</i> providers discards their opaque reply state; the
/// product only builds that cross-provider move deliberately, after the user chose it from a limit screen.</item>
/// </list>
/// </remarks>
internal sealed class ConversationHandOff
{
    /// <summary>Begins pinned to <paramref name="first"/>; <see cref="Current"/> moves on from there.</summary>
    public ConversationHandOff(IAgentLoop first) => Current = first;

    /// <summary>The loop the conversation is <i>currently</i> on.</summary>
    public IAgentLoop Current { get; private set; }

    /// <summary>
    /// Carries the finished conversation onto <paramref name="next"/> and makes it current; returns
    /// <paramref name="next"/> so a caller can swap it in with one line.
    /// </summary>
    /// <remarks>
    /// Replaces the history of <paramref name="next"/> unconditionally. The copy is skipped for the loop
    /// the conversation already lives on: copying it over itself would only flatten what that loop
    /// already holds.
    /// </remarks>
    public async Task<IAgentLoop> ToAsync(IAgentLoop next, CancellationToken cancellationToken)
    {
        // This compares instances, not providers, so a newly built loop on the same provider still
        // receives the copy.
        if (ReferenceEquals(next, Current))
            return next;

        // ToList takes a snapshot of the old loop's turns before the next loop is touched. System
        // turns are filtered out, so an empty or system-only history hands over an empty list.
        var carried = (await Current.GetHistoryAsync(cancellationToken))
            .Where(m => m.Role != ChatRole.System)
            .ToList();
        await next.InitializeHistoryAsync(carried, cancellationToken);
        // Current advances only after the copy completes, so if InitializeHistoryAsync throws or
        // is cancelled, the conversation stays on the old loop and a retry copies from the same
        // source.
        Current = next;
        return next;
    }
}
