// A small replacement of the FluxImprover package, which no registry here serves: only the members Filer uses.
namespace FluxImprover.Models;

/// <summary>One piece of a document that question-answer pairs are generated from.</summary>
public sealed class Chunk
{
    public string Id { get; init; } = string.Empty;

    public string Content { get; init; } = string.Empty;
}

public sealed class QAPair
{
    public string Question { get; init; } = string.Empty;

    public string Answer { get; init; } = string.Empty;

    public string? SourceId { get; init; }

    /// <summary>Scores of the pair against its chunk; null when filtering was skipped.</summary>
    public QAEvaluation? Evaluation { get; init; }
}

/// <summary>Each score is in [0, 1].</summary>
public sealed record QAEvaluation(double Faithfulness, double Relevancy, double Answerability);

/// <summary>The outcome for one chunk: the pairs kept, how many were generated and how many filtered out.</summary>
public sealed class QAPipelineResult
{
    public string ChunkId { get; init; } = string.Empty;

    public List<QAPair> QAPairs { get; init; } = [];

    public int GeneratedCount { get; init; }

    public int FilteredCount { get; init; }
}
