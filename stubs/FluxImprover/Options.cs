// A small replacement of the FluxImprover package, which no registry here serves: only the members Filer uses.
namespace FluxImprover.Options;

public sealed class QAPipelineOptions
{
    public QAGenerationOptions GenerationOptions { get; init; } = new();

    /// <summary>Keep every generated pair, unscored.</summary>
    public bool SkipFiltering { get; init; }

    /// <summary>Source recorded on every pair; the chunk id when null.</summary>
    public string? SourceId { get; init; }
}

public sealed class QAGenerationOptions
{
    public int PairsPerChunk { get; init; } = 3;
}

public sealed class EvaluationOptions
{
    public float? Temperature { get; init; }
}
