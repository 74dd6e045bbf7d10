// A small replacement of the FluxImprover package, which no registry here serves: only the members Filer uses.
using System.Globalization;
using System.Text.RegularExpressions;
using FluxImprover.Options;
using FluxImprover.Services;

namespace FluxImprover.Evaluation;

public sealed record AnswerCoverageResult(double Score, string Reply);

/// <summary>
/// Asks the text generator it is given how much of an expected answer a generated answer carries, and reads
/// the score from its reply.
/// </summary>
public sealed partial class AnswerCoverageEvaluator
{
    private const string SystemPrompt =
        "You grade answers. Judge how much of the facts in the expected answer the given answer states. " +
        "End your reply with one line of the form SCORE: followed by a decimal number from 0 to 1.";

    private readonly ITextGenerationService _generator;

    public AnswerCoverageEvaluator(ITextGenerationService generator)
    {
        _generator = generator ?? throw new ArgumentNullException(nameof(generator));
    }

    /// <exception cref="InvalidOperationException">The grader's reply holds no score.</exception>
    public async Task<AnswerCoverageResult> EvaluateAsync(
        string answer, string expectedAnswer, EvaluationOptions? options = null, CancellationToken cancellationToken = default)
    {
        var prompt = $"Expected answer:\n{expectedAnswer}\n\nGiven answer:\n{answer}";
        var reply = await _generator.CompleteAsync(
            prompt,
            new CompletionOptions { SystemPrompt = SystemPrompt, Temperature = options?.Temperature, Thinking = ThinkingMode.Off },
            cancellationToken).ConfigureAwait(false);

        var match = Score().Matches(reply).LastOrDefault()
            ?? throw new InvalidOperationException("The grader's reply holds no SCORE line.");
        var score = double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
        return new AnswerCoverageResult(Math.Clamp(score, 0, 1), reply);
    }

    [GeneratedRegex(@"SCORE:\s*([01](?:\.\d+)?|\.\d+)", RegexOptions.IgnoreCase)]
    private static partial Regex Score();
}
