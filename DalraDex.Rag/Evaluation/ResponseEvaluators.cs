using System.Globalization;
using System.Text.RegularExpressions;
using FluxImprover.Services;
using Microsoft.Extensions.Logging;

namespace DalraDex.Rag.Evaluation;

/// <summary>Scores an answer against its question and the contexts it was given, each from 0 to 1.</summary>
public interface IResponseEvaluator
{
    /// <summary>
    /// Faithfulness: how much of the answer the contexts support. Relevancy: how much of the
    /// question the answer addresses.
    /// </summary>
    Task<(double Faithfulness, double Relevancy)> EvaluateAsync(
        string question, IReadOnlyList<string> contexts, string answer, CancellationToken ct = default);
}

/// <summary>
/// The evaluator used when no grader model is configured: word overlap. Faithfulness is the share of
/// the answer's words found in the contexts; relevancy the share of the question's words found in the answer.
/// </summary>
public sealed partial class KeywordOverlapEvaluator : IResponseEvaluator
{
    public Task<(double Faithfulness, double Relevancy)> EvaluateAsync(
        string question, IReadOnlyList<string> contexts, string answer, CancellationToken ct = default)
    {
        var contextWords = Words(string.Join(' ', contexts));
        var answerWords = Words(answer);
        var questionWords = Words(question);
        // Example: question words {what, is, the, refund, window} and an answer containing
        // "refund" and "window" give relevancy 2/5 = 0.4.
        return Task.FromResult((Share(answerWords, contextWords), Share(questionWords, answerWords)));
    }

    private static double Share(HashSet<string> part, HashSet<string> whole)
        => part.Count == 0 ? 0 : part.Count(whole.Contains) / (double)part.Count;

    private static HashSet<string> Words(string text)
        => WordPattern().Matches(text.ToLowerInvariant()).Select(m => m.Value).Where(w => w.Length > 1).ToHashSet();

    [GeneratedRegex(@"[\p{L}\p{N}]+")]
    private static partial Regex WordPattern();
}

/// <summary>
/// The evaluator used with a configured grader model: it asks the grader for both scores and reads the
/// two numbers from its reply.
/// </summary>
public sealed partial class LlmGradedEvaluator : IResponseEvaluator
{
    private readonly ITextGenerationService _grader;
    private readonly ILogger<LlmGradedEvaluator> _logger;

    public LlmGradedEvaluator(ITextGenerationService grader, ILogger<LlmGradedEvaluator> logger)
    {
        _grader = grader;
        _logger = logger;
    }

    public async Task<(double Faithfulness, double Relevancy)> EvaluateAsync(
        string question, IReadOnlyList<string> contexts, string answer, CancellationToken ct = default)
    {
        var prompt =
            "Grade the ANSWER. Reply with exactly two lines:\n" +
            "faithfulness: <0..1, how much of the answer the CONTEXT supports>\n" +
            "relevancy: <0..1, how well the answer addresses the QUESTION>\n\n" +
            $"QUESTION:\n{question}\n\nCONTEXT:\n{string.Join("\n---\n", contexts)}\n\nANSWER:\n{answer}\n";
        var reply = await _grader.CompleteAsync(
            prompt, new CompletionOptions { Temperature = 0f }, ct).ConfigureAwait(false);

        var faithfulness = Score(reply, "faithfulness");
        var relevancy = Score(reply, "relevancy");
        // An unreadable score counts as 0 rather than failing the case; only the reply length is
        // logged.
        if (faithfulness is null || relevancy is null)
            LogUnreadableGrade(_logger, reply.Length);
        return (faithfulness ?? 0, relevancy ?? 0);
    }

    private static double? Score(string reply, string name)
    {
        // The number must follow the name with only non-word characters between and start with 0
        // or 1. "Relevancy: 0.75" reads 0.75, and "relevancy: 1.7" reads 1.7, clamped to 1. ".9"
        // and "relevancy score: 0.9" find no match at that name.
        var match = Regex.Match(reply, name + @"\W*([01](?:\.\d+)?)", RegexOptions.IgnoreCase);
        // InvariantCulture keeps "0.75" parsing with a dot under any current culture.
        return match.Success ? Math.Clamp(double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture), 0, 1) : null;
    }

    [LoggerMessage(Level = LogLevel.Warning, Message = "The grader's reply ({Length} chars) did not carry both scores; the missing ones count as 0")]
    private static partial void LogUnreadableGrade(ILogger logger, int length);
}
