// A small replacement of the IronHive package, which no registry here serves.
using System.Text.RegularExpressions;
using Microsoft.Extensions.AI;

namespace IronHive.Agent.Context
{
    public enum ToolSchemaCompressionLevel
    {
        None,
        Conservative,
        Aggressive,
    }

    public sealed class CompactionConfig
    {
        public int? MaxContextTokens { get; set; }
        public bool EnableObservationMasking { get; set; }
        public int ObservationMaskingProtectedTurns { get; set; } = 2;
        public int? ObservationMaskingProtectedTokens { get; set; }
        public bool EnableToolResultCompaction { get; set; }
        public int MaxToolResultChars { get; set; } = 20_000;
        public bool UseAnchoredCompaction { get; set; }
        public bool UseTokenBasedCompaction { get; set; }
    }

    /// <summary>Keeps the history within the model's window: oversize tool results are cut (the full text kept for
    /// <see cref="CompactedResultTool"/>), and the oldest turns are dropped when the estimate still overflows.</summary>
    public sealed class ContextManager
    {
        private readonly List<Func<string?>> _contributors = [];
        private readonly Dictionary<string, string> _retained = new(StringComparer.Ordinal);

        private ContextManager(string model, CompactionConfig config, IChatClient summarizer)
        {
            Model = model;
            Config = config;
            Summarizer = summarizer;
        }

        public string Model { get; }
        public CompactionConfig Config { get; }
        public IChatClient Summarizer { get; }

        public static ContextManager ForModel(string model, CompactionConfig config, IChatClient summarizer) => new(model, config, summarizer);

        public void AddInstructionContributor(Func<string?> contributor) => _contributors.Add(contributor);

        internal string Instructions() => string.Concat(_contributors.Select(c => c()).Where(s => !string.IsNullOrEmpty(s)).Select(s => "\n\n" + s));

        internal string? Retained(string callId) => _retained.GetValueOrDefault(callId);

        internal IList<ChatMessage> Prepare(IList<ChatMessage> history)
        {
            var prepared = history.ToList();
            if (Config.EnableToolResultCompaction || Config.EnableObservationMasking)
            {
                for (var i = 0; i < prepared.Count; i++)
                {
                    if (prepared[i].Role != ChatRole.Tool)
                        continue;
                    var contents = prepared[i].Contents.Select(c =>
                    {
                        if (c is not FunctionResultContent r || r.Result?.ToString() is not { } text || text.Length <= Config.MaxToolResultChars)
                            return c;
                        _retained[r.CallId] = text;
                        return new FunctionResultContent(r.CallId,
                            text[..Config.MaxToolResultChars] + $"\n[... cut; retrieve_tool_result with id '{r.CallId}' reads it whole]");
                    }).ToList();
                    prepared[i] = new ChatMessage(prepared[i].Role, contents);
                }
            }
            // About four characters a token; drop the oldest whole turns until the rest fits.
            while (prepared.Sum(m => m.Text.Length) / 4 > (Config.MaxContextTokens ?? 128_000)
                   && prepared.FindIndex(1, m => m.Role == ChatRole.User) is var next and > 0)
                prepared.RemoveRange(0, next);
            return prepared;
        }
    }

    /// <summary>The tool that reads a cut tool result back whole.</summary>
    public static class CompactedResultTool
    {
        public static AITool Create(ContextManager contextManager) => AIFunctionFactory.Create(
            (string id) => contextManager.Retained(id) ?? $"No retained result has the id '{id}'.",
            "retrieve_tool_result", "Reads back in full a tool result that was cut to fit the context.");
    }

    public sealed record ToolRetrievalOptions
    {
        public int MaxTools { get; init; } = 15;
        public float MinRelevanceScore { get; init; }
        public int MinScoredSlots { get; init; }
        public IList<string>? AlwaysInclude { get; init; }
        public int? StickyToolLimit { get; init; }
        public float StickyChangeScore { get; init; } = 0.5f;
    }

    public enum ToolSelectionReason
    {
        Named,
        Pinned,
        Alias,
        Companion,
        Carried,
        Scored,
    }

    public sealed record ToolSelection(string Name, ToolSelectionReason Reason, float? Score = null);

    public sealed record ToolRetrievalResult(IReadOnlyList<AITool> SelectedTools, IReadOnlyList<ToolSelection> Selections, IReadOnlyList<ToolSelection> Withheld);

    public interface IToolRetriever
    {
        Task<ToolRetrievalResult> RetrieveAsync(string query, IList<AITool> availableTools, ToolRetrievalOptions? options = null, CancellationToken cancellationToken = default);
    }

    public static class RetrievalHintExtensions
    {
        /// <summary>The tool, with other words a query may use for it.</summary>
        public static AITool WithRetrievalHints(this AIFunction function, IReadOnlyList<string>? aliases, IReadOnlyList<string>? companions)
            => aliases is { Count: > 0 } || companions is { Count: > 0 } ? new HintedFunction(function, aliases ?? [], companions ?? []) : function;
    }

    internal sealed class HintedFunction(AIFunction inner, IReadOnlyList<string> aliases, IReadOnlyList<string> companions) : DelegatingAIFunction(inner)
    {
        public IReadOnlyList<string> Aliases => aliases;
        public IReadOnlyList<string> Companions => companions;
    }

    internal static partial class Words
    {
        [GeneratedRegex(@"[\p{L}\p{N}]+")]
        private static partial Regex WordPattern();

        public static HashSet<string> Of(string text)
        {
            var words = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Split CamelCase names into their words as well.
            foreach (Match m in WordPattern().Matches(Regex.Replace(text, "(?<=[a-z])(?=[A-Z])", " ")))
                words.Add(m.Value);
            return words;
        }
    }
}

namespace IronHive.Agent
{
    using IronHive.Agent.Context;

    /// <summary>Scores each tool by the words it shares with the query; named, pinned and aliased tools always go.</summary>
    public sealed class KeywordToolRetriever : IToolRetriever
    {
        public Task<ToolRetrievalResult> RetrieveAsync(string query, IList<AITool> availableTools, ToolRetrievalOptions? options = null, CancellationToken cancellationToken = default)
        {
            options ??= new ToolRetrievalOptions();
            var queryWords = Words.Of(query);
            var selections = new List<ToolSelection>();
            var scored = new List<ToolSelection>();
            foreach (var tool in availableTools)
            {
                if (query.Contains(tool.Name, StringComparison.OrdinalIgnoreCase))
                    selections.Add(new(tool.Name, ToolSelectionReason.Named));
                else if (options.AlwaysInclude?.Contains(tool.Name) == true)
                    selections.Add(new(tool.Name, ToolSelectionReason.Pinned));
                else if (tool is HintedFunction h && h.Aliases.Any(a => query.Contains(a, StringComparison.OrdinalIgnoreCase)))
                    selections.Add(new(tool.Name, ToolSelectionReason.Alias));
                else
                {
                    var toolWords = Words.Of(tool.Name + " " + tool.Description);
                    var score = toolWords.Count == 0 ? 0f : (float)toolWords.Count(queryWords.Contains) / Math.Min(toolWords.Count, Math.Max(1, queryWords.Count));
                    scored.Add(new(tool.Name, ToolSelectionReason.Scored, score));
                }
            }
            var ranked = scored.OrderByDescending(s => s.Score).ToList();
            var slots = Math.Max(options.MinScoredSlots, options.MaxTools - selections.Count);
            var kept = ranked.Where((s, i) => i < options.MinScoredSlots || (i < slots && s.Score >= options.MinRelevanceScore)).ToList();
            selections.AddRange(kept);
            var names = selections.Select(s => s.Name).ToHashSet(StringComparer.Ordinal);
            var selected = availableTools.Where(t => names.Contains(t.Name)).ToList();
            return Task.FromResult(new ToolRetrievalResult(selected, selections, ranked.Except(kept).ToList()));
        }
    }
}
