using IronProw.Core;
using Microsoft.Extensions.AI;

namespace DalraDex.Cli.Infrastructure;

/// <summary>
/// Orders the gateway's providers for one call: priority order, except that a provider whose model is known to be
/// too small for the request (see <see cref="LocalContextBudget"/>) is tried last.
/// </summary>
public sealed class FilerGatewayProviderSelector(LocalContextBudget budget, Func<IEnumerable<ChatMessage>, int>? estimateTokens)
    : IProviderSelector
{
    // About four characters to a token, the usual rough measure for mixed text.
    private static int Estimate(IEnumerable<ChatMessage> messages) => messages.Sum(m => m.Text.Length) / 4;

    public IReadOnlyList<int> Order(IReadOnlyList<string> providerIds, IEnumerable<ChatMessage> messages, ChatOptions? options)
    {
        // A supplied estimator replaces the character count; with the default, 2,000 characters of
        // message text estimate to 500 tokens.
        var tokens = (estimateTokens ?? Estimate)(messages);
        var fits = new List<int>();
        var tooSmall = new List<int>();
        for (var i = 0; i < providerIds.Count; i++)
            (budget.WindowOf(providerIds[i]) is { } window && window < tokens ? tooSmall : fits).Add(i);
        return [.. fits, .. tooSmall];
    }
}
