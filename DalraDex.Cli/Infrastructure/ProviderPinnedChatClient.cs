using System.Runtime.CompilerServices;
using IronProw.Core;
using Microsoft.Extensions.AI;

namespace DalraDex.Cli.Infrastructure;

/// <summary>
/// Pins every call to one provider of the gateway (<see cref="ProwRouting.ProviderKey"/>), so the fallback chain
/// starts there, and stamps a reply the chain had to move elsewhere with <c>filer.rerouted-from</c>.
/// Found through <see cref="IChatClient.GetService"/> to tell a local route (<see cref="IsLocalRoute"/>).
/// </summary>
public sealed class ProviderPinnedChatClient(IChatClient gateway, string providerId, string? model, bool isLocalRoute)
    : DelegatingChatClient(gateway)
{
    /// <summary>
    /// Key stamped on a reply, or on each streamed update, that the gateway's fallback chain moved
    /// to another provider.
    /// </summary>
    internal const string ReroutedFromKey = "filer.rerouted-from";

    public string ProviderId => providerId;

    /// <summary>The call runs on this machine (the local runtime, or the host's local proxy).</summary>
    public bool IsLocalRoute => isLocalRoute;

    private ChatOptions Pin(ChatOptions? options)
    {
        // The pin goes on a clone, or on a fresh ChatOptions when none was passed, so the caller's
        // own options are not written to.
        var pinned = options?.Clone() ?? new ChatOptions();
        (pinned.AdditionalProperties ??= [])[ProwRouting.ProviderKey] = providerId;
        // A model set by the caller wins; the configured model only fills an empty ModelId.
        if (string.IsNullOrEmpty(pinned.ModelId) && !string.IsNullOrEmpty(model))
            pinned.ModelId = model;
        return pinned;
    }

    /// <summary>
    /// The provider named on the first Fallback transition, or null when the chain never fell back.
    /// </summary>
    private static string? FellBackFrom(GatewayCallTrace trace) =>
        trace.Transitions.FirstOrDefault(t => t.Kind == ProwTransitionKind.Fallback)?.ProviderId;

    public override async Task<ChatResponse> GetResponseAsync(IEnumerable<ChatMessage> messages, ChatOptions? options = null, CancellationToken cancellationToken = default)
    {
        // The trace is begun before the call so it records the transitions made during it.
        using var trace = GatewayCallTrace.Begin();
        var response = await base.GetResponseAsync(messages, Pin(options), cancellationToken).ConfigureAwait(false);
        if (FellBackFrom(trace) is { } from)
            (response.AdditionalProperties ??= []).TryAdd(ReroutedFromKey, from);
        return response;
    }

    public override async IAsyncEnumerable<ChatResponseUpdate> GetStreamingResponseAsync(IEnumerable<ChatMessage> messages, ChatOptions? options = null,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        await using var updates = base.GetStreamingResponseAsync(messages, Pin(options), cancellationToken)
            .GetAsyncEnumerator(cancellationToken);
        string? from = null;
        while (true)
        {
            // The gateway moves a call only before its first update, so inside one MoveNext.
            bool more;
            // A fresh trace for each step, so it sees only that step's transitions.
            using (var step = GatewayCallTrace.Begin())
            {
                more = await updates.MoveNextAsync().ConfigureAwait(false);
                // The first provider found is kept, so every later update carries the same stamp.
                from ??= FellBackFrom(step);
            }
            if (!more)
                yield break;
            var update = updates.Current;
            // Updates yielded before a fallback is seen are not stamped.
            if (from is not null)
                (update.AdditionalProperties ??= []).TryAdd(ReroutedFromKey, from);
            yield return update;
        }
    }
}
