namespace DalraDex.Rag.Evaluation;

/// <summary>One evaluation question, with the golden answer when there is one.</summary>
public sealed record QATestCase(string Question, string? ExpectedAnswer = null);

/// <summary>How one question fared: what was retrieved, what was answered, and its scores.</summary>
public sealed class EvalCaseResult
{
    public string Question { get; init; } = string.Empty;
    public string? ExpectedAnswer { get; init; }
    public string GeneratedAnswer { get; init; } = string.Empty;
    public IReadOnlyList<string> RetrievedContexts { get; init; } = [];
    public double FaithfulnessScore { get; init; }
    public double RelevancyScore { get; init; }
    /// <summary>
    /// Null when no coverage was measured; such cases are skipped by AverageAnswerCoverage.
    /// </summary>
    public double? AnswerCoverageScore { get; init; }

    /// <summary>Why the case could not be scored; null when it was.</summary>
    public string? Error { get; init; }
}

/// <summary>A whole evaluation run; the averages are over the cases that were scored.</summary>
public sealed class EvalRunResult
{
    public IReadOnlyList<EvalCaseResult> Cases { get; init; } = [];
    public TimeSpan Duration { get; init; }

    /// <summary>
    /// Cases with an Error are left out of every average, so a failed case never pulls a mean
    /// toward 0; ErrorCount reports them instead.
    /// </summary>
    private IEnumerable<EvalCaseResult> Scored => Cases.Where(c => c.Error is null);

    /// <summary>
    /// DefaultIfEmpty makes the average 0 when no case was scored; Average alone would throw on the
    /// empty sequence.
    /// </summary>
    public double AverageFaithfulness => Scored.Select(c => c.FaithfulnessScore).DefaultIfEmpty().Average();
    public double AverageRelevancy => Scored.Select(c => c.RelevancyScore).DefaultIfEmpty().Average();

    /// <summary>Average coverage of the cases that had one; null when none did.</summary>
    public double? AverageAnswerCoverage
        => Scored.Where(c => c.AnswerCoverageScore.HasValue).Select(c => c.AnswerCoverageScore!.Value) is var s && s.Any()
            ? s.Average()
            : null;

    /// <summary>Mean of the average faithfulness and relevancy.</summary>
    public double OverallScore => (AverageFaithfulness + AverageRelevancy) / 2;

    public int ErrorCount => Cases.Count(c => c.Error is not null);
}
