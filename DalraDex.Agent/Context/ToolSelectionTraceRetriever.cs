using IronHive.Agent.Context;
using Microsoft.Extensions.AI;
using System.Globalization;
using System.Linq;

namespace DalraDex.Agent.Context;

/// <summary>
/// Reports what the tool retriever decided for a run, once per distinct outcome, through the
/// session trace.
/// </summary>
/// <remarks>
/// Tracing every request would be unreadable, since a run makes one per model round. Only a changed
/// outcome is stamped.
/// </remarks>
public sealed class ToolSelectionTraceRetriever : IToolRetriever
{
    private readonly IToolRetriever _inner;
    private readonly Action<string> _trace;
    /// <summary>
    /// Holds the last traced line, so deduplication is per instance and only compares against the
    /// immediately preceding outcome.
    /// </summary>
    private string? _last;

    public ToolSelectionTraceRetriever(IToolRetriever inner, Action<string> trace)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        _trace = trace ?? throw new ArgumentNullException(nameof(trace));
    }

    public async Task<ToolRetrievalResult> RetrieveAsync(
        string query,
        IList<AITool> availableTools,
        ToolRetrievalOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        var result = await _inner.RetrieveAsync(query, availableTools, options, cancellationToken).ConfigureAwait(false);

        var line = Format(result, availableTools.Count);
        // The formatted line is compared, not the result. A score shift that rounds to the same
        // two decimals, such as 0.812 to 0.814 (both "0.81"), is not traced again.
        if (!string.Equals(line, _last, StringComparison.Ordinal))
        {
            _last = line;
            _trace(line);
        }

        return result;
    }

    /// <summary>
    /// Formats the selection as one line: the tools named, pinned, aliased, scored, pulled in as
    /// companions or carried, the ones withheld, and how many were sent out of those available.
    /// </summary>
    internal static string Format(ToolRetrievalResult result, int available)
    {
        // Counts SelectedTools rather than Selections, so the figure is what the model actually
        // receives.
        var sent = $" sent={result.SelectedTools.Count}/{available}";

        string Names(ToolSelectionReason reason)
            => string.Join(",", result.Selections.Where(s => s.Reason == reason).Select(s => s.Name));

        string Scored(ToolSelection s)
            => s.Score is float score ? $"{s.Name}:{score.ToString("0.00", CultureInfo.InvariantCulture)}" : s.Name;

        var named = Names(ToolSelectionReason.Named);
        var pinned = Names(ToolSelectionReason.Pinned);
        var alias = Names(ToolSelectionReason.Alias);
        var companions = Names(ToolSelectionReason.Companion);
        var carried = Names(ToolSelectionReason.Carried);
        var scored = string.Join(",", result.Selections
            .Where(s => s.Reason == ToolSelectionReason.Scored)
            .Select(Scored));
        var rankedOut = string.Join(",", result.Withheld.Select(Scored));

        // Named and scored are always printed, even when empty, while the other groups appear only
        // when non-empty to keep the line short.
        return $"tools named=[{named}]"
            + (pinned.Length > 0 ? $" pinned=[{pinned}]" : "")
            + (alias.Length > 0 ? $" alias=[{alias}]" : "")
            + $" scored=[{scored}]"
            + (companions.Length > 0 ? $" companions=[{companions}]" : "")
            + (carried.Length > 0 ? $" carried=[{carried}]" : "")
            + (rankedOut.Length > 0 ? $" withheld=[{rankedOut}]" : "")
            + sent;
    }
}
