// A small replacement of the FluxImprover package, which no registry here serves: only the members Filer uses.
using System.Text.Json;
using FluxImprover.Models;
using FluxImprover.Options;
using FluxImprover.Services;

namespace FluxImprover.QAGeneration;

/// <summary>
/// Generates question-answer pairs from chunks through the text generator it is given, then (unless told
/// not to) scores each pair against its chunk by word overlap and drops the weak ones.
/// </summary>
public sealed class QAPipeline
{
    private const double MinFaithfulness = 0.5;
    private const double MinRelevancy = 0.3;

    private const string SystemPrompt =
        "You write question-answer pairs for testing a search system. Every answer must be stated in the given text. " +
        "Reply with nothing but a JSON array; each element is an object with the string fields \"question\" and \"answer\".";

    private readonly ITextGenerationService _generator;

    public QAPipeline(ITextGenerationService generator)
    {
        _generator = generator ?? throw new ArgumentNullException(nameof(generator));
    }

    public async Task<IReadOnlyList<QAPipelineResult>> ExecuteFromChunksBatchAsync(
        IEnumerable<Chunk> chunks, QAPipelineOptions options, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(chunks);
        ArgumentNullException.ThrowIfNull(options);
        var results = new List<QAPipelineResult>();
        foreach (var chunk in chunks)
        {
            cancellationToken.ThrowIfCancellationRequested();
            results.Add(await ExecuteAsync(chunk, options, cancellationToken).ConfigureAwait(false));
        }
        return results;
    }

    private async Task<QAPipelineResult> ExecuteAsync(Chunk chunk, QAPipelineOptions options, CancellationToken ct)
    {
        var count = Math.Max(1, options.GenerationOptions.PairsPerChunk);
        var prompt = $"Write {count} question-answer pair(s) about this text:\n\n{chunk.Content}";
        var reply = await _generator.CompleteAsync(
            prompt, new CompletionOptions { SystemPrompt = SystemPrompt, Temperature = 0.3f, Thinking = ThinkingMode.Off }, ct)
            .ConfigureAwait(false);

        var generated = ParsePairs(reply).Take(count).ToList();
        var kept = new List<QAPair>();
        foreach (var (question, answer) in generated)
        {
            var source = options.SourceId ?? chunk.Id;
            if (options.SkipFiltering)
            {
                kept.Add(new QAPair { Question = question, Answer = answer, SourceId = source });
                continue;
            }

            var faithfulness = WordOverlap.Covered(answer, chunk.Content);
            var relevancy = WordOverlap.Covered(question, chunk.Content);
            var answerability = faithfulness > 0 && relevancy > 0 ? (faithfulness + relevancy) / 2 : 0;
            if (faithfulness >= MinFaithfulness && relevancy >= MinRelevancy)
            {
                kept.Add(new QAPair
                {
                    Question = question,
                    Answer = answer,
                    SourceId = source,
                    Evaluation = new QAEvaluation(faithfulness, relevancy, answerability),
                });
            }
        }

        return new QAPipelineResult
        {
            ChunkId = chunk.Id,
            QAPairs = kept,
            GeneratedCount = generated.Count,
            FilteredCount = generated.Count - kept.Count,
        };
    }

    /// <summary>The pairs of the first JSON array in the reply; none when it holds no such array.</summary>
    internal static IEnumerable<(string Question, string Answer)> ParsePairs(string reply)
    {
        for (var start = reply.IndexOf('['); start >= 0; start = reply.IndexOf('[', start + 1))
        {
            var end = reply.LastIndexOf(']');
            while (end > start)
            {
                List<(string, string)>? pairs = null;
                try
                {
                    using var doc = JsonDocument.Parse(reply[start..(end + 1)]);
                    if (doc.RootElement.ValueKind == JsonValueKind.Array)
                    {
                        pairs = [];
                        foreach (var item in doc.RootElement.EnumerateArray())
                        {
                            if (item.ValueKind == JsonValueKind.Object
                                && Field(item, "question") is { Length: > 0 } q
                                && Field(item, "answer") is { Length: > 0 } a)
                            {
                                pairs.Add((q, a));
                            }
                        }
                    }
                }
                catch (JsonException)
                {
                }
                if (pairs is { Count: > 0 })
                {
                    return pairs;
                }
                end = reply.LastIndexOf(']', end - 1);
            }
        }
        return [];
    }

    private static string? Field(JsonElement item, string name)
    {
        foreach (var property in item.EnumerateObject())
        {
            if (property.Name.Equals(name, StringComparison.OrdinalIgnoreCase) && property.Value.ValueKind == JsonValueKind.String)
            {
                return property.Value.GetString()?.Trim();
            }
        }
        return null;
    }
}
